// Stand-in for the HSA bridge to the camera (Ixvevo.Bridge.Client): the RPC link that
// SmartCameraHelper and WindowsNTHelper call through, its errors and its exception.
using System;
using System.Collections.Generic;
using Ixvevo.Bridge.Client.Exceptions;
using StandIns;

namespace Ixvevo.Bridge.Client
{
    public static class HsaBridge
    {
        private static volatile bool _broken;

        /// <summary>
        /// The link breaks: every call throws until the RPC connection is closed.
        /// </summary>
        public static void Break()
        {
            StandIn.Record("HSA connection broken");
            _broken = true;
        }

        internal static void Call(string call)
        {
            StandIn.Record(call);
            if (_broken)
            {
                throw new HsaClientException(call + ": the HSA connection is broken");
            }
        }

        internal static void Close(string call)
        {
            StandIn.Record(call);
            _broken = false;
        }
    }
}

namespace Ixvevo.Bridge.Client.Exceptions
{
    public class HsaClientException : Exception
    {
        public HsaClientException(string message) : base(message)
        {
            // RPC server unavailable.
            HResult = unchecked((int)0x800706BA);
        }
    }
}

namespace Ixvevo.Bridge.Client.Error
{
    public static class ErrorParser
    {
        /// <summary>
        /// The application's error code: the low 16 bits of a status.
        /// </summary>
        public static ulong ServiceApplicationErrorCode(ulong status)
        {
            return status & 0xFFFF;
        }
    }
}

namespace Ixvevo.Bridge.Client.SDKs.SmartCameraSdk.Enums
{
    public static class SmartCameraErrors
    {
        public const ulong ConnectionBroken = 1;

        public static readonly Dictionary<ulong, string> ErrorMessages = new Dictionary<ulong, string>
        {
            { ConnectionBroken, "the connection to the camera is broken" }
        };
    }
}
