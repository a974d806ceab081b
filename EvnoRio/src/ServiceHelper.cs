/*
 * Declares an empty internal class with no members or behavior.
 */
using System.ServiceProcess;
using EvnoRio.Repositories;

namespace EvnoRio
{
    internal class ServiceHelper { }
}
