// Stands in for X509ChainPolicy.TrustMode/CustomTrustStore and X509ChainTrustMode (.NET 5+): with CustomRootTrust, BuildTrusted accepts only chains that end at a certificate of CustomTrustStore.
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace System.Security.Cryptography.X509Certificates
{
    public enum X509ChainTrustMode
    {
        System,
        CustomRootTrust,
    }
}

public static class X509ChainTrust
{
    private sealed class State
    {
        public X509ChainTrustMode Mode;
        public readonly X509Certificate2Collection Store = new();
    }

    private static readonly ConditionalWeakTable<X509ChainPolicy, State> States = new();

    extension(X509ChainPolicy policy)
    {
        public X509ChainTrustMode TrustMode
        {
            get => States.GetOrCreateValue(policy).Mode;
            set => States.GetOrCreateValue(policy).Mode = value;
        }

        public X509Certificate2Collection CustomTrustStore => States.GetOrCreateValue(policy).Store;
    }

    extension(X509Chain chain)
    {
        /// <summary>Build honouring TrustMode (net48's Build always trusts the system roots).</summary>
        public bool BuildTrusted(X509Certificate2 certificate)
        {
            var policy = chain.ChainPolicy;
            if (!States.TryGetValue(policy, out var state) || state.Mode != X509ChainTrustMode.CustomRootTrust)
                return chain.Build(certificate);
            // The custom roots are offered as extra certificates and an unknown root is let through,
            // then the chain counts only if its last element is one of the custom roots.
            policy.ExtraStore.AddRange(state.Store);
            policy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
            if (!chain.Build(certificate)) return false;
            var root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            foreach (var trusted in state.Store)
                if (trusted.RawData.AsSpan().SequenceEqual(root.RawData)) return true;
            return false;
        }
    }
}
