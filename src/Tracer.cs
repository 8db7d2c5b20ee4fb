/*
 * Exposes a process-wide trace channel whose members all forward to one shared CdfTrace, created
 * once with a fixed GUID and the name Receiver_Workload.
 */
using System;
using System.Runtime.InteropServices;

namespace Workload
{
    public static class Tracer
    {
        private static readonly Guid PrefPanelGuid = new Guid("5FD65C54-5BA4-44c0-9DF2-AD514BF69B37");
       
        private static CdfTrace cdf;

        /// <summary>
        /// Runs before Enabled or either WriteLine is first used, so cdf is already assigned when
        /// they read it.
        /// </summary>
        static Tracer()
        { 
            cdf = new CdfTrace(PrefPanelGuid, "Receiver_Workload");
        }
        public static bool Enabled
        { 
            get
            {
                return cdf.Enabled;        
            }
        }
        public static void WriteLine(string format, params object[] args)
        {
            cdf.TraceMsg(format, args);           
        }
        public static void WriteLine(string message)
        {
            cdf.TraceMsg(message);           
            
        }
    }
}
