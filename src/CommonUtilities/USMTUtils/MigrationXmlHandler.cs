/*
 * Writes the configuration XML files for a migration run by loading templates from
 * USMTProperties.USMTToolsPath and saving adjusted copies to paths the caller chooses.
 * BuildConfigXml picks a template by MigXmlType. For the user and app templates, excluded
 * components are turned into XML comments; the other templates are copied as they are. User
 * exclusions come from the boolean MigrationUserSettings given to the constructor, and app
 * exclusions come from its list of display names. BuildMigCustomFileXml adds file and folder
 * include patterns, and BuildMigOSComponentXml turns OS components off through their migrate
 * attributes.
 */
using TorritixExcaliburShare;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;


namespace USMTUtils
{
    public class MigrationXmlHandler
    {
        private MigrationUserSettings _migrationUserSettings ;
        private List<string> _exclusionAppSettings;
        public MigrationXmlHandler( MigrationUserSettings migrationUserSettings , List<string> exclusionAppSettings)
        {
            _migrationUserSettings = migrationUserSettings;
            _exclusionAppSettings = exclusionAppSettings;
        }
        /// <summary>
        /// Maps each unchecked folder option to the displayName text used in the MigUser template.
        /// With only Desktop and Favorites turned off, the result is ["Desktop", "Favorites"]; with
        /// every option on, it is empty.
        /// </summary>
        private List<string> GetUserExclusionItemsList()
        {
             List<string> displayNamesToBeExcluded = new List<string>();
            if (!_migrationUserSettings.MyDocuments)
            {
                displayNamesToBeExcluded.Add("My Documents");
            }
            if (!_migrationUserSettings.Desktop)
            {
                displayNamesToBeExcluded.Add("Desktop");
            }
            if (!_migrationUserSettings.QuickLaunch)
            {
                displayNamesToBeExcluded.Add("Quick Launch");
            }
            if (!_migrationUserSettings.Favorites)
            {
                displayNamesToBeExcluded.Add("Favorites");
            }
            if (!_migrationUserSettings.MyMusic)
            {
                displayNamesToBeExcluded.Add("My Music");
            }
            if (!_migrationUserSettings.MyPictures)
            {
                displayNamesToBeExcluded.Add("My Pictures");
            }
            if (!_migrationUserSettings.MyVideo)
            {
                displayNamesToBeExcluded.Add("My Video");
            }
            if (!_migrationUserSettings.StartMenu)
            {
                displayNamesToBeExcluded.Add("Start Menu");
            }                     
            return displayNamesToBeExcluded;
        }

        /// <summary>
        /// Returns true only when a file was written. False covers an unknown type, shouldInclude
        /// being false for the template types, and any exception from loading or saving.
        /// BuildMigAppXml and BuildMigXml do not catch their own exceptions, so those are caught
        /// and logged here. The MigUser case ignores shouldInclude.
        /// </summary>
        public bool BuildConfigXml(MigXmlType type, string savetoFile, bool shouldInclude = true)
        {
            try
            {
                switch (type)
                {
                    case MigXmlType.MigUser:
                        return BuildMigUserXml(savetoFile);
                    case MigXmlType.MigApp:
                        return BuildMigAppXml(savetoFile, shouldInclude,"Templates\\MigApp.xml");
                    case MigXmlType.MigPrinter:
                        return BuildMigXml(savetoFile, shouldInclude,"Templates\\MigPrinter.xml");
                    case MigXmlType.MigTheme:
                        return BuildMigXml(savetoFile, shouldInclude,"Templates\\MigTheme.xml");
                    case MigXmlType.MigWallpaper:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigWallpaper.xml");
                    case MigXmlType.MigCortana:
                        return BuildMigXml(savetoFile, shouldInclude,"Templates\\MigCortana.xml");
                    case MigXmlType.MigPrivacySettings:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigPrivacy.xml");
                    case MigXmlType.MigOSComponent:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigOSComponent.xml");
                    case MigXmlType.MigAvatar:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigAvatar.xml");
                    case MigXmlType.MigColor:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigColorSettings.xml");
                    case MigXmlType.MigScreenSaver:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigScreenSaverSettings.xml");
                    case MigXmlType.MigPowerAndSleep:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigPowerandSleepSettings.xml");
                    case MigXmlType.MigLockScreen:
                        return BuildMigXml(savetoFile, shouldInclude, "Templates\\MigLockScreenSettings.xml");
                    default:
                        return false;
                }
                
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"BuildConfigXml for {type} failed: {ex.ToString()}");
                return false;
            }
        }

        private bool BuildMigUserXml(string savetoFile)
        {
            bool result = false;
            try
            {
                XElement userXmlEle = XElement.Load(Path.Combine(USMTProperties.USMTToolsPath, "Templates\\MigUser.xml"));
                var listUserExcl = GetUserExclusionItemsList();
                if (listUserExcl!=null && listUserExcl.Count()>0)
                {
                    // Only direct component children of the root are checked. A component is
                    // excluded when its displayName text equals an excluded name exactly,
                    // case-sensitively. The matches are copied with ToList because replacing
                    // elements while enumerating the live Elements sequence would change it
                    // mid-loop.
                    var commentList = userXmlEle.Elements("component").Where(ele => listUserExcl.Contains((string)ele.Element("displayName"))).ToList<XElement>();
                    int commentCount = commentList.Count();
                    LogWrapper.Logger.Debug("BuildMigUserXml(),user excluded items count=" + commentCount);
                    foreach (XElement eleComment in commentList)
                    {
                        // The element is swapped for a comment holding its own markup, so the
                        // component stays readable in the saved file but is no longer an element
                        // for whatever reads it.
                        eleComment.ReplaceWith(new XComment(eleComment.ToString())); //comment component
                    }   
                }            
                userXmlEle.Save(savetoFile);
                LogWrapper.Logger.Debug("BuildMigUserXml(),config xml saved to file=" + savetoFile);
                result = true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("BuildMigUserXml() exception: "+ ex);
            }
            return result;
        }

        private bool BuildMigAppXml(string savetoFile, bool shouldInclude, string templateFile)
        {
            bool result = false;
            // When shouldInclude is false, nothing is written and the result is false, the same as
            // a failure.
            if (shouldInclude)//if not include app, return;
            {
                XElement appXmlEle = XElement.Load(Path.Combine(USMTProperties.USMTToolsPath, templateFile));
                if (_exclusionAppSettings != null && _exclusionAppSettings.Count() >0)
                {
                    // Uses the same matching as the user template, but with the names passed to
                    // the constructor; a null or empty list leaves the template unchanged.
                    var commentList = appXmlEle.Elements("component").Where(ele => _exclusionAppSettings.Contains((string)ele.Element("displayName"))).ToList<XElement>();
                    int commentCount = commentList.Count();
                    LogWrapper.Logger.Debug("BuildMigUserXml(),user excluded items count=" + commentCount);
                    foreach (XElement eleComment in commentList)
                    {
                        eleComment.ReplaceWith(new XComment(eleComment.ToString())); //comment component
                    }
                }

                appXmlEle.Save(savetoFile);
                LogWrapper.Logger.Debug("BuildMigXml(),config xml saved to file=" + savetoFile);
                result = true;
            }
            return result;
        }

        private bool BuildMigPrinterXml(string savetoFile)
        {
            return true;
        }

        /// <summary>
        /// Re-serializes the template through XElement instead of copying bytes, so whitespace
        /// layout in the output may differ from the template.
        /// </summary>
        private bool BuildMigXml(string savetoFile, bool shouldInclude, string templateFile)
        {
            bool result = false;
            if (shouldInclude)//if not include app, return;
            {
                XElement appXmlEle = XElement.Load(Path.Combine(USMTProperties.USMTToolsPath, templateFile));
                appXmlEle.Save(savetoFile);
                LogWrapper.Logger.Debug("BuildMigXml(),config xml saved to file=" + savetoFile);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Adds one File pattern per custom path to the include objectSet and saves the result.
        /// With no custom paths, no matching node, or an exception, no file is written. The caller
        /// gets no result, and failures are only logged at Debug level.
        /// </summary>
        public void BuildMigCustomFileXml(string savetoFile, List<string> CustomFiles , string OriginalXmlFile = null)
        {
            if(CustomFiles == null || CustomFiles.Count<1)
            {
                return;
            }
            try
            {
                string templateFile = string.Empty;

                if (OriginalXmlFile == null)
                {
                    //use Template
                    templateFile = Path.Combine(USMTProperties.USMTToolsPath, "Templates\\MigCustomFile.xml");
                }
                else
                {
                    // Path.Combine keeps a rooted second argument, so an absolute OriginalXmlFile
                    // is used as given instead of under the tools folder.
                    templateFile = Path.Combine(USMTProperties.USMTToolsPath, OriginalXmlFile);
                }

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the document are not
                // fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(templateFile);
                XmlElement root = xmlDoc.DocumentElement;
                // The XPath is absolute from the document root, so the file must use exactly this
                // nesting; all new patterns go into the first match.
                XmlNode selectedElement = root.SelectSingleNode("/migration/component/role/rules/include/objectSet");//select include node
                if (selectedElement == null)
                {
                    return;
                }
                // With the built-in template, paths that exist neither as a file nor as a folder
                // are dropped without notice.
                if( OriginalXmlFile == null)
                {
                    //use Template
                    CustomFiles.Where(x => File.Exists(x) || Directory.Exists(x)).ToList().ForEach(x => 
                    {
                        XmlElement childNode = xmlDoc.CreateElement("pattern");
                        childNode.SetAttribute("type", "File");
                        // A folder C:\Data becomes C:\Data\* [*], and a file C:\Data\a.txt becomes
                        // C:\Data\[a.txt], with the folder outside the brackets and the file name
                        // inside.
                        if (System.IO.File.GetAttributes(x).HasFlag(FileAttributes.Directory))
                        {
                            childNode.InnerText = Path.Combine(x, "* [*]");
                        }
                        else
                        {
                            childNode.InnerText = Path.Combine(Path.GetDirectoryName(x), "[" + Path.GetFileName(x) + "]");
                        }
                        selectedElement.AppendChild(childNode);
                    });

                }
                else
                {
                    // With a given XML, every entry is treated as a folder and added as path\*
                    // [*], without any existence check.
                    CustomFiles.ForEach(x =>
                    {
                        XmlElement childNode = xmlDoc.CreateElement("pattern");
                        childNode.SetAttribute("type", "File");
                        childNode.InnerText = Path.Combine(x, "* [*]");
                        selectedElement.AppendChild(childNode);
                    });
                }

                xmlDoc.Save(savetoFile);

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Debug("BuildMigCustomFileXml failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Saves the OS component template to savetoFile unless loading or saving throws. When
        /// shouldInclude is false, each migrate attribute equal to yes in any letter case, on
        /// elements nested below a top-level WindowsComponents element, is first set to no. The
        /// WindowsComponents elements themselves are not changed, because Descendants excludes the
        /// element it is called on.
        /// </summary>
        public void BuildMigOSComponentXml(string savetoFile, bool shouldInclude)
        {
            try
            {
                XElement OSComponentXmlEle = XElement.Load(Path.Combine(USMTProperties.USMTToolsPath, "Templates\\MigOSComponent.xml"));
                if (!shouldInclude)
                {
                    //not include OS components
                    foreach (XElement osTypeEle in OSComponentXmlEle.Elements("WindowsComponents"))
                    {
                        foreach (XElement item in osTypeEle.Descendants())
                        {
                            if (string.Equals(item.Attribute("migrate")?.Value, "yes", StringComparison.InvariantCultureIgnoreCase))
                            {
                                item.Attribute("migrate").SetValue("no");
                            }
                        }
                    }
                }

                OSComponentXmlEle.Save(savetoFile);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Debug("BuildMigOSComponentXml failed: " + ex.ToString());
            }
        }


    }
}
