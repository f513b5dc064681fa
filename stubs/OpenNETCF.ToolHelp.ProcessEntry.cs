// Stand-in for OpenNETCF.ToolHelp.ProcessEntry of the OpenNETCF Smart Device
// Framework, which is not to be had here: the running processes through
// System.Diagnostics.Process, each with the path of its executable.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenNETCF.ToolHelp
{
  public class ProcessEntry
  {
    [DllImport("libc", SetLastError = true)]
    static extern int readlink(string path, byte[] buf, int bufsiz);

    private uint m_ProcessID;
    private string m_ExeFile;

    public uint ProcessID
    {
      get { return m_ProcessID; }
    }

    public string ExeFile
    {
      get { return m_ExeFile; }
    }

    // Processes without an executable (kernel threads) have no image and are left out
    public static ProcessEntry[] GetProcesses()
    {
      List<ProcessEntry> entries = new List<ProcessEntry>();
      byte[] buf = new byte[4096];
      foreach (Process p in Process.GetProcesses())
      {
        int length = readlink("/proc/" + p.Id + "/exe", buf, buf.Length);
        if (length > 0)
        {
          ProcessEntry entry = new ProcessEntry();
          entry.m_ProcessID = (uint)p.Id;
          entry.m_ExeFile = Encoding.UTF8.GetString(buf, 0, length);
          entries.Add(entry);
        }
      }
      return entries.ToArray();
    }

    public void Kill()
    {
      Process.GetProcessById((int)m_ProcessID).Kill();
    }
  }
}
