/*
 * Wraps a received mail item held by a native library as an integer handle. It exposes the item's
 * headers, body, read state, flags and attachments through P/Invoke calls into g32gms02.dll. Each
 * getter calls the native function with the stored handle and passes the status code through the
 * inherited Check. It then converts the out value: ANSI string pointers through
 * Marshal.PtrToStringAnsi, a FILETIME into a local DateTime, and an int into the flags enum. The
 * file also holds GMimeToFileConfig, an immutable set of save-to-file options built from named
 * parameters or as a no-save default.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Telvovio.Support.Mail
{
  [SecuritySafeCritical]
  public sealed class GMS02MailItem : GMS02Base, IDisposable
  {
    /// <summary>
    /// Internal, so items come only from code in this assembly that already holds a native handle;
    /// the handle goes to the base constructor and every call below reads it back through Handle.
    /// </summary>
    internal GMS02MailItem(int itemhandle) : base(itemhandle)
    {
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_CloseItem(int itemhandle);
    [SecuritySafeCritical]
    public void Dispose()
    {
      // A Handle of 0 counts as no open item, so the native close is skipped; otherwise the item
      // is closed first and HandleDone is called only after that.
      if (this.Handle != 0)
      {
        gms_mex_Receive_CloseItem(this.Handle);
        this.HandleDone();
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_DeleteItem(int itemhandle);
    /// <summary>
    /// Delete leaves the handle itself open here; closing it still goes through Dispose.
    /// </summary>
    public void Delete()
    {
      Check(gms_mex_Receive_DeleteItem(this.Handle));
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_MarkAsRead(int itemhandle);
    public void MarkAsRead()
    {
      Check(gms_mex_Receive_MarkAsRead(this.Handle));
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetClass(int itemhandle, out IntPtr value);
    public string Class
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetClass(this.Handle, out ptr));
        // PtrToStringAnsi copies the native ANSI text into a managed string, and a zero pointer
        // gives null, so this and the other string properties can return null.
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailSenderAddress(int itemhandle, out IntPtr value);
    public string SenderAddress
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailSenderAddress(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailSenderName(int itemhandle, out IntPtr value);
    public string SenderName
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailSenderName(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailToAddress(int itemhandle, out IntPtr value);
    public string ToAddress
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailToAddress(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailToName(int itemhandle, out IntPtr value);
    public string ToName
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailToName(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailCCAddress(int itemhandle, out IntPtr value);
    public string CCAddress
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailCCAddress(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailCCName(int itemhandle, out IntPtr value);
    public string CCName
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailCCName(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailSubject(int itemhandle, out IntPtr value);
    public string Subject
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailSubject(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailBody(int itemhandle, out IntPtr value);
    public string Body
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMailBody(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetReadStatus(int itemhandle, out bool output);
    public bool ReadStatus
    {
      get
      {
        // Under default marshaling the out bool is read as a 4-byte Win32 BOOL, and any nonzero
        // value becomes true.
        bool output;
        Check(gms_mex_Receive_GetReadStatus(this.Handle, out output));
        return output;
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMessageID(int itemhandle, out IntPtr value);
    public string MessageID
    {
      get
      {
        IntPtr ptr;
        Check(gms_mex_Receive_GetMessageID(this.Handle, out ptr));
        return Marshal.PtrToStringAnsi(ptr);
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetMailDateReceived(int itemhandle, out FILETIME output);
    public DateTime DateReceived
    {
      get
      {
        FILETIME ft;
        Check(gms_mex_Receive_GetMailDateReceived(this.Handle, out ft));
        // The two 32-bit halves are joined into one 64-bit count: the high part is shifted up 32
        // bits, and the low part is cast to uint first so that a low word of -1 (0xFFFFFFFF) adds
        // its bits without sign-extending over the high half. The fixed offset is added to get
        // DateTime ticks, and ToLocalTime treats that Unspecified value as UTC.
        return new DateTime(((long)ft.dwHighDateTime << 32 | (uint)ft.dwLowDateTime) + 504911232000000000).ToLocalTime();
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetFlags(int itemhandle, out int flags);
    public GMS02MessageFlags Flags
    {
      get
      {
        int flags;
        Check(gms_mex_Receive_GetFlags(this.Handle, out flags));
        // The int is cast straight to the enum, so bits that GMS02MessageFlags does not name are
        // kept in the value.
        return (GMS02MessageFlags)flags;
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetAttachCount(int itemhandle, out int count);
    public int AttachCount
    {
      get
      {
        int count;
        Check(gms_mex_Receive_GetAttachCount(this.Handle, out count));
        return count;
      }
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_GetAttachName(int itemhandle, int index, out IntPtr value);
    /// <summary>
    /// The index goes to the native call without a range check; use AttachCount as the bound when
    /// looping.
    /// </summary>
    public string GetAttachName(int index)
    {
      IntPtr ptr;
      Check(gms_mex_Receive_GetAttachName(this.Handle, index, out ptr));
      return Marshal.PtrToStringAnsi(ptr);
    }

    [DllImport("g32gms02.dll")]
    static extern int gms_mex_Receive_SaveAttach(int itemhandle, int index, string tofile);
    /// <summary>
    /// With the DllImport's default character set, the destination path is marshaled as ANSI text.
    /// </summary>
    public void SaveAttach(int index, string tofile)
    {
      Check(gms_mex_Receive_SaveAttach(this.Handle, index, tofile));
    }

  }

  public sealed class GMimeToFileConfig
  {
    /// <summary>
    /// Used only by DontSave; the public constructor below reads the same three values from named
    /// parameters instead.
    /// </summary>
    private GMimeToFileConfig(bool aSaveToFile, string aDestFileName, bool aCanOverwite)
    {
      this.SaveToFile = aSaveToFile;
      this.DestFileName = aDestFileName;
      this.CanOverwite = aCanOverwite;
    }

    [Obsolete("Kde se pouziva GMimeToFileConfig(GDnpParamsClass GDnpParamsClass)?")]
    public GMimeToFileConfig(GDnpParamsClass GDnpParamsClass)
    {
      // Each flag is true only when its parameter is exactly "1". A missing parameter falls back
      // to "0" (false), and a missing file name falls back to an empty name.
      SaveToFile = GDnpParamsClass.GetParameter("C_SAV_SAVETOFOLE", "0") == "1";
      DestFileName = GDnpParamsClass.GetParameter("C_SAV_DESTFILENAME", "");
      CanOverwite = GDnpParamsClass.GetParameter("C_SAV_CANOVERWITE", "0") == "1";
    }

    public readonly bool SaveToFile;
    public readonly string DestFileName;
    public readonly bool CanOverwite;

    public string GetDebugString()
    {
      // A null DestFileName prints as <NULL>, and each of the three entries ends with CRLF.
      return string.Format("SaveToFile = {0}\r\n", SaveToFile) +
        "DestFileName = " + (DestFileName ?? "<NULL>") + "\r\n"
        + string.Format("CanOverwite = {0}\r\n", CanOverwite);
    }

    /// <summary>
    /// Each call returns a new instance with saving off, an empty file name and overwriting off.
    /// </summary>
    public static GMimeToFileConfig DontSave()
    {
      return new GMimeToFileConfig(false, "", false);
    }
  }
}
