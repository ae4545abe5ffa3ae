// Shared by the stand-ins in this folder: prints each call that reaches a stand-in and keeps it,
// so a run shows what reached Windows, the sensing services and the camera.
using System;
using System.Collections.Generic;

namespace StandIns
{
    public static class StandIn
    {
        private static readonly List<string> _calls = new List<string>();

        /// <summary>
        /// Every call recorded so far, oldest first.
        /// </summary>
        public static string[] Calls
        {
            get
            {
                lock (_calls)
                {
                    return _calls.ToArray();
                }
            }
        }

        public static void Record(string call)
        {
            lock (_calls)
            {
                _calls.Add(call);
            }
            Console.WriteLine("[stand-in] " + call);
        }
    }
}
