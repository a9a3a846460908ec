/*
 * Writes text lines to a log file, which is log.txt in the working directory until CreateLog picks
 * a new one. Every public call takes the same lock, so switching the file name cannot interleave
 * with writes. Failures go to Trace instead of being thrown.
 */
using System;
using System.IO;
using Agilent.Physics;
using System.Diagnostics;

namespace Agilent.ObtPhysics
{
  internal class PimB2Logger
  {
    private string m_filename = @".\log.txt";
    private object m_SyncObject = new object();

    public PimB2Logger()
    {
    }

    public void Write(string message)
    {
      try
      {
        lock (m_SyncObject)
        {
          WriteLog(message, true);
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine("PimB2Logger.Write " + ex.Message);
      }
    }

    public void CreateLog(string preferedPath, string filename, bool append)
    {
      try
      {
        lock (m_SyncObject)
        {
          // A missing directory is not created. The log falls back to the current directory.
          if (!Directory.Exists(preferedPath))
          {
            preferedPath = ".";
          }

          m_filename = Path.Combine(preferedPath, filename);
          // With append false, any existing file is truncated and then starts with this header.
          WriteLog(String.Format("Log at: {0}", DateTime.Now.ToString()), append);
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine("PimB2Logger.CreateLog " + ex.Message);
      }
    }

    private void WriteLog(string message, bool append)
    {
      StreamWriter logFile = null;
      try
      {
        // The file is reopened on each call, so no handle is held between writes.
        logFile = new StreamWriter(m_filename, append);
        logFile.WriteLine(message);
        logFile.Flush();
      }
      catch (Exception ex)
      {
        Trace.WriteLine("PimB2Logger.WriteLog " + ex.Message);
      }
      finally
      {
        if (logFile != null)
        {
          logFile.Close();
        }
      }
    }
  }
}
