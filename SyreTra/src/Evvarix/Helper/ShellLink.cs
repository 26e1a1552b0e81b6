using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evvarix.Helper
{
    /// <summary>
    /// The Windows shell's link object (CLSID_ShellLink); cast it to IShellLink to set it up and to
    /// System.Runtime.InteropServices.ComTypes.IPersistFile to save the .lnk file.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink
    {
    }

    /// <summary>
    /// The shell's IShellLinkW interface; its methods stand in the order of its vtable.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    public interface IShellLink
    {
        #region IShellLinkW
        /// <summary>Gets the target path.</summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
        /// <summary>Gets the target's item id list.</summary>
        void GetIDList(out IntPtr ppidl);
        /// <summary>Sets the target's item id list.</summary>
        void SetIDList(IntPtr pidl);
        /// <summary>Gets the description.</summary>
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        /// <summary>Sets the description.</summary>
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        /// <summary>Gets the working directory.</summary>
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        /// <summary>Sets the working directory.</summary>
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        /// <summary>Gets the command-line arguments.</summary>
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        /// <summary>Sets the command-line arguments.</summary>
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        /// <summary>Gets the hot key.</summary>
        void GetHotkey(out short pwHotkey);
        /// <summary>Sets the hot key.</summary>
        void SetHotkey(short wHotkey);
        /// <summary>Gets the show command.</summary>
        void GetShowCmd(out int piShowCmd);
        /// <summary>Sets the show command.</summary>
        void SetShowCmd(int iShowCmd);
        /// <summary>Gets the icon location.</summary>
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        /// <summary>Sets the icon location.</summary>
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        /// <summary>Sets the relative path.</summary>
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        /// <summary>Resolves the link.</summary>
        void Resolve(IntPtr hwnd, int fFlags);
        /// <summary>Sets the target path.</summary>
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        #endregion
    }
}
