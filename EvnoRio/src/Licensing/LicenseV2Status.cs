/*
 * Lists license check status codes, numbered from Ok at 0 in declaration order.
 */
using System.Security.Cryptography;

namespace EvnoRio.Licensing;

public enum LicenseV2Status
{
    Ok, Empty, NotV2Format, BadEncoding, BadLength, UnsupportedFormatVersion,
    UnknownKey, BadSignature, ProductSNMismatch, MachineMismatch,
    NotYetStarted, ActivationWindowExpired, MajorVersionNotAllowed, Expired,
}
