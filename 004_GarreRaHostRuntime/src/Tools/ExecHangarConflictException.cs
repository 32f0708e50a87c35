/*
 * Sealed exception with only a parameterless constructor, so it carries no custom message or data.
 */
using System;

namespace GarreRa.HostRuntime.Tools
{
    public sealed class ExecHangarConflictException : Exception
    {
        public ExecHangarConflictException()
        {
        }
    }
}
