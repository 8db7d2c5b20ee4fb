// Stand-in for the platform's trace facility that src/Tracer.cs writes through: each message goes
// to System.Diagnostics.Trace under the tracer's name.
using System;
using System.Diagnostics;

public class CdfTrace
{
    private readonly string m_Name;

    public CdfTrace(Guid provider, string name)
    {
        m_Name = name;
    }

    // True while a trace listener other than the default one is attached.
    public bool Enabled
    {
        get
        {
            foreach (TraceListener listener in Trace.Listeners)
            {
                if (!(listener is DefaultTraceListener))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public void TraceMsg(string format, params object[] args)
    {
        TraceMsg(String.Format(format, args));
    }

    public void TraceMsg(string message)
    {
        Trace.WriteLine(message, m_Name);
    }
}
