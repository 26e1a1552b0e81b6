// Stands in for the maker's lighting library (PILEDControl): name, picture and visibility of the 16
// scenes stored in the lights (IScene), kept in the program's data folder (Evvarix.Helpers.Settings.DataFolder) in DeviceScenes.xml:
//   <DeviceScenes> <DeviceScene ID="0" Name="Scene 0" Image="" Visible="true"/> ... </DeviceScenes>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evvarix.Helpers;

namespace PILEDControl
{
    /// <summary>What the user sees of one scene stored in the lights (numbers 0..15).</summary>
    public class DeviceScene
    {
        #region public properties
        /// <summary>Scene number in the lights.</summary>
        public int ID { get; set; }

        /// <summary>Name shown in the menu and the cover flow.</summary>
        public string Name { get; set; }

        /// <summary>Picture file (full path), empty for none.</summary>
        public string ImageFile { get; set; }

        /// <summary>Shown in the menu and the cover flow.</summary>
        public bool isVisible { get; set; }

        /// <summary>The picture file, or null when none is named.</summary>
        public FileInfo ImageInfo => SceneFiles.ImageInfo(null, ImageFile);
        #endregion
    }

    /// <summary>The 16 device scenes, read when made and written on <see cref="Dispose"/>.</summary>
    public class DeviceSceneCollection : IDisposable
    {
        private readonly string _file = Path.Combine(Settings.DataFolder, "DeviceScenes.xml");

        /// <summary>The device scenes by number.</summary>
        public Dictionary<int, DeviceScene> List { get; } = new Dictionary<int, DeviceScene>();

        #region Constructor
        /// <summary>Reads DeviceScenes.xml of the data folder; scenes it lacks (or all, if it cannot be read) are visible and named "Scene n".</summary>
        public DeviceSceneCollection()
        {
            for (int i = 0; i < 16; i++)
                List[i] = new DeviceScene { ID = i, Name = "Scene " + i, ImageFile = "", isVisible = true };
            try
            {
                if (File.Exists(_file))
                    foreach (XElement e in XDocument.Load(_file, LoadOptions.SetLineInfo).Root.Elements("DeviceScene"))
                    {
                        int id = SceneFiles.Get(e, "ID", -1);
                        if (List.TryGetValue(id, out DeviceScene d))
                        {
                            d.Name = SceneFiles.Get(e, "Name", d.Name);
                            d.ImageFile = SceneFiles.Get(e, "Image", "");
                            d.isVisible = SceneFiles.Get(e, "Visible", true);
                        }
                    }
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error(_file + ": " + ex.Message);
            }
        }
        #endregion

        /// <summary>Writes the device scenes to DeviceScenes.xml of the data folder.</summary>
        public void Dispose()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                new XElement("DeviceScenes", List.Values.OrderBy(d => d.ID).Select(d => new XElement("DeviceScene",
                    new XAttribute("ID", d.ID), new XAttribute("Name", d.Name ?? ""), new XAttribute("Image", d.ImageFile ?? ""),
                    new XAttribute("Visible", d.isVisible)))).Save(_file);
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error(_file + ": " + ex.Message);
            }
        }
    }
}
