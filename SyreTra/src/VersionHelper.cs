/*
 * Compares the running entry assembly's version with a remote XML version description and, when
 * asked, downloads and launches the newer MSI installer. The constructor reads the URL from
 * settings and fixes the file paths under the user's Downloads folder. A check loads the XML,
 * fills Name, NewVersion, Date and Url, then raises OnNewVersionAvailable. DownloadNewVersion
 * should follow a successful check because it uses that Url. Install writes a one-line cmd script
 * that runs msiexec on the downloaded file, starts it hidden and shuts the WPF application down.
 */
using Evvarix.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;

namespace SyreTra
{
  public class VersionHelper
  {
    private string DownloadPath;
    /// <summary>
    /// Bare file name until the constructor combines it with DownloadPath; CmdFilePath works the
    /// same way.
    /// </summary>
    private string MSIFilePath = "myPILED.msi";
    private string CmdFilePath = "Install.cmd";
    private XmlDocument _doc;
    private string _versionURL;
    private string _rootName;
    public delegate void OnNewVersionAvailableDelegate(VersionHelper versionHelper);
    /// <summary>
    /// Raised after every check, whether or not a newer version was found, on whatever thread ran
    /// the check; handlers should read isNewVersionAvailable.
    /// </summary>
    public OnNewVersionAvailableDelegate OnNewVersionAvailable;
    public delegate void OnDownloadCompleteDelegate(VersionHelper versionHelper);
    public OnDownloadCompleteDelegate OnDownloadComplete;

    Logger _log;

    /// <summary>
    /// Is Set from the Ressource. example: http://hostname.example/Version.xml
    /// </summary>
    public string VersionURL
    {
      get { return _versionURL; }
      set
      {
        // Values that are not absolute http or https URLs are ignored without notice, so the
        // previous URL stays in place.
        if (CheckURLValid(value))
        {
          _versionURL = value;
        }
      }
    }

    /// <summary>
    ///  Version from the actual Application
    /// </summary>
    public Version ActualVersion { get; private set; }

    /// <summary>
    /// Name from the Version.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// The actual available Version on the Host.
    /// </summary>
    public Version NewVersion { get; private set; }

    /// <summary>
    /// Date On wich the new Version was released.
    /// </summary>
    public DateTime Date { get; private set; }

    /// <summary>
    /// Url to the new MSI File.
    /// </summary>
    public string Url { get; private set; }


    /// <summary>
    /// new version available.
    /// </summary>
    public bool isNewVersionAvailable { get; private set; }
    /// <summary>
    /// Installer is download to the local Pc.
    /// </summary>
    public bool isDownloadComplete { get; private set; }

    public VersionHelper(bool checkImmediately)
    {
      _log = Logger.GetInstance();
      // Assigns the field directly, so the settings value skips the CheckURLValid filter that the
      // VersionURL setter applies.
      _versionURL = Settings.GetInstance().Read<string>("SyreTra", "VersionURL", "");
      DownloadPath = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
          @"Downloads");
      MSIFilePath = Path.Combine(DownloadPath, MSIFilePath);
      CmdFilePath = Path.Combine(DownloadPath, CmdFilePath);
      // The entry assembly is the launching executable, so the comparison uses the application's
      // version.
      ActualVersion = Assembly.GetEntryAssembly().GetName().Version;
      isNewVersionAvailable = false;
      isDownloadComplete = false;
      _rootName = "Settings";
      _doc = new XmlDocument();

      if (checkImmediately)
      {
        // Runs in the background and waits 5000 ms before the event fires; the returned task is
        // not kept.
        CheckForNewVersionAsync(5000);
      }
    }

    /// <summary>
    /// Blocking check: it resets isDownloadComplete, loads and compares the remote version, then
    /// sleeps for delay milliseconds before raising the event and returning the result.
    /// </summary>
    public bool CheckForNewVersion(int delay)
    {
      isDownloadComplete = false;
      isNewVersionAvailable = GetNewVersionUrl();
      System.Threading.Thread.Sleep(delay);
      if (OnNewVersionAvailable != null)
      {
        OnNewVersionAvailable.Invoke(this);
      }
      return isNewVersionAvailable;
    }

    public Task<bool> CheckForNewVersionAsync(int delay)
    {
      return Task.Run(() => { return CheckForNewVersion(delay); });
    }

    /// <summary>
    /// Analysis NewVersion an downloads the New Version to MSIFilePath.
    /// </summary>
    public void DownloadNewVersion()
    {
      // Uses the Url from the last check. The completion event fires only if DownloadFile did not
      // throw, while isDownloadComplete tells whether the file exists.
      DownloadNewVersion(Url);
      if (OnDownloadComplete != null)
      {
        OnDownloadComplete.Invoke(this);
      }
    }
    /// <summary>
    /// Async of DownloadNewVersion().
    /// </summary>
    /// <returns></returns>
    public Task DownloadNewVersionAsync()
    {
      return Task.Run(() => { DownloadNewVersion(); });
    }

    /// <summary>
    /// Calls the instalation if the download is complete.
    /// </summary>
    public void Install()
    {
      // Without a downloaded MSI nothing happens; otherwise the application shuts down right after
      // starting the installer script.
      if (File.Exists(MSIFilePath))
      {
        CreateCmdFile();
        RunCmdFile();
        ExitApplication();
      }
    }

    private bool GetNewVersionUrl()
    {
      try
      {
        // An empty URL skips the network; a null one throws, and the catch below also turns that
        // into false.
        if (_versionURL.Length == 0)
        {
          return false;
        }
        _doc.Load(_versionURL);
        Name = Read("Version", "Name", "");
        NewVersion = Read("Version", "Number", default(Version));
        Date = Read("Version", "Date", default(DateTime));
        Url = Read("Version", "Url", "");
        if (NewVersion > ActualVersion && Url.Length > 10)
        {
          _log.Info($"NewVersion available:{Name}, {NewVersion}, {Date}, {Url}");
          return true;
        }
      }
      catch { }
      return false;
    }

    /// <summary>
    /// Strings pass through unchanged, and other types are built by their public static
    /// Parse(string), found by reflection. A type without one returns defaultValue. A Parse that
    /// throws arrives wrapped in TargetInvocationException and also yields defaultValue. For
    /// example, "2.0" read as Version invokes Version.Parse.
    /// </summary>
    private T Read<T>(string section, string name, T defaultValue)
    {
      T retvalue = defaultValue;
      string str = ReadString(section, name, "");
      // A missing node and empty text are treated alike.
      if (str == "")
      {
        return defaultValue;
      }
      try
      {
        if (typeof(T) == typeof(string))
        {
          retvalue = (T)Convert.ChangeType(str, typeof(T));
        }
        else
        {
          var parseMethod = typeof(T).GetMethod("Parse", new[] { typeof(string) });
          if (parseMethod != null)
          {
            retvalue = (T)parseMethod.Invoke(null, new object[] { str });
          }
        }
        return retvalue;
      }
      catch (TargetInvocationException)
      {
        return defaultValue;
      }
    }

    private string ReadString(string section, string name, string defaultValue)
    {
      try
      {
        // The path is absolute, so the document root must be named Settings and hold the section
        // as a direct child, as in /Settings/Version/Number.
        var root = _doc.DocumentElement.SelectSingleNode($"/{_rootName}/{section}");
        if (root == null)
        {
          return defaultValue;
        }
        var node = root.SelectSingleNode(name);
        if (node == null)
        {
          return defaultValue;
        }
        return node.InnerText;
      }
      catch { }
      return defaultValue;
    }

    private void DownloadNewVersion(string url)
    {
      // Removes an earlier installer first, so the existence check below reflects only this
      // download.
      if (File.Exists(MSIFilePath))
      {
        File.Delete(MSIFilePath);
      }
      _log.Debug("Downloading new version...");
      using (WebClient client = new WebClient())
      {
        client.DownloadFile(url, MSIFilePath);
      }
      if (File.Exists(MSIFilePath))
      {
        isDownloadComplete = true;
      }
    }

    private void CreateCmdFile()
    {
      _log.Debug("Create Cmd File...");
      if (File.Exists(CmdFilePath))
      {
        File.Delete(CmdFilePath);
      }
      FileInfo fi = new FileInfo(CmdFilePath);
      // Creates an empty file, which the StreamWriter then overwrites.
      fi.Create().Close();

      using (TextWriter file = new StreamWriter(CmdFilePath))
      {
        // Quotes the path because the user profile folder may contain spaces.
        file.WriteLine("msiexec /i \"" + MSIFilePath + "\"");
      }
    }
    private void RunCmdFile()
    {
      _log.Debug("Run Cmd File...");
      Process runCmd = new Process();
      runCmd.StartInfo = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + CmdFilePath + "\"");
      runCmd.StartInfo.CreateNoWindow = true;
      runCmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      // The process is not waited on, so Install goes straight on to shutdown while the script
      // runs.
      runCmd.Start();
    }

    private void ExitApplication()
    {
      _log.Debug("Exit Application..");
      Application.Current.Shutdown();
    }

    public bool CheckURLValid(string source)
    {
      Uri result;
      return Uri.TryCreate(source, UriKind.Absolute, out result)
        && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
    }
  }
}
