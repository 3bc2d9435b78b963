/*
 * Appends a note entry to a file in a synced briefcase folder: a header line with the current
 * date, time and an optional URL, then the given text and two blank lines. Main checks the
 * arguments and finds the folder, first from a config override and then from the registry, with a
 * device-id lookup as a fallback. Each candidate folder is checked with testPath. The file name
 * comes from config and can get a rising number suffix until it is unused, then a .txt or .pwi
 * extension. A .pwi note is set read-only after each write, and any exception ends in an error
 * message box.
 */
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SendToNotes
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.IO;
    using Microsoft.Win32;
    using System.Text;

    class Program
    {
        /// <summary>
        /// Native call used only by the registry fallback; a result below 1 is treated as no
        /// connected device.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CEUTIL.Dll")]
        extern private static int CeGetDeviceId();
        [STAThread]
        static void Main(string[] args)
        {
            // Stays empty when only the text is given, so the header line then ends with the time
            // and a trailing space.
            string url = "";
            try
            {
                bool exportToTxt = false;
                // args[0] is the note text, args[1] the URL and args[2] the format switch.
                switch (args.Length)
                {
                    case 0:
                        MessageBox.Show("You need to specify atleast one argument: Text, Url, [FileType(/txt)]", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                    case 1:
                        break;
                    case 2:
                        url = args[1];
                        break;
                    case 3:
                        url = args[1];
                        // Only the exact string "txt" selects text output; any other third
                        // argument keeps the .pwi format.
                        if (args[2] != null)
                            if (args[2] == "txt") exportToTxt = true;
                        break;
                    default:
                        MessageBox.Show("Too many arguments: Text, Url, [FileType(/txt)]", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        return;
                }

                // The file path is built by plain concatenation, so this folder string must end
                // with a separator for the note to land inside it.
                string briefcasePath = getLocalbriefcasePath();
                if (briefcasePath.Length == 0)
                {
                    MessageBox.Show("Error no briefcase path found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // An unset or missing NoteName setting falls back to "notes".
                string filename = readApplicationNoteName();
                if (filename.Length == 0)
                {
                    filename = "notes";
                }
                if (createANewNoteEachTime())
                {
                    // Returns the name without extension, bumped past existing files of the chosen
                    // format; with notes.pwi and notes1.pwi present, this gives notes2.
                    filename = createNewFileName(filename, briefcasePath,exportToTxt);
                }

                if (exportToTxt)
                {
                    // The test looks for the extension anywhere in the name, so a configured
                    // "notes.txt" is left as it is rather than becoming notes.txt.txt.
                    if (filename.IndexOf(".txt") == -1) filename = filename + ".txt";
                }
                else
                {
                    if (filename.IndexOf(".pwi") == -1) filename = filename + ".pwi";
                }
                // Attributes are reset to Normal before opening, because a .pwi note is left
                // read-only after each write and the append would otherwise fail. A note that does
                // not exist yet has none to reset and is created by the writer.
                if (File.Exists(briefcasePath + filename)) File.SetAttributes(briefcasePath + filename, FileAttributes.Normal);
                // Opens in append mode, which creates the file when it is missing; the text is
                // written as UTF-16.
                StreamWriter sw = new StreamWriter(briefcasePath + filename, true, Encoding.Unicode);
                // The date and time use the current culture's short formats.
                String notetext = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " " + url;
                sw.WriteLine(notetext);
                sw.WriteLine(args[0]);
                sw.WriteLine();
                sw.WriteLine();
                //Cleanup
                sw.Flush();
                sw.Close();
                if (filename.IndexOf(".pwi") != -1)
                {
                    File.SetAttributes(briefcasePath + filename, FileAttributes.ReadOnly);
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }

        }

        /// <summary>
        /// Loops until a free name is found, testing each candidate with the extension of the
        /// chosen format and bumping its number on each hit: notes, then notes1, then notes2.
        /// </summary>
        private static string createNewFileName(string filename, string path,bool exportToTxt)
        {
            while (true)
            {
                if (exportToTxt)
                {
                    if (!isFileNameFoundInDirectory(path + filename + ".txt")) return filename;
                }
                else
                {
                    if (!isFileNameFoundInDirectory(path + filename + ".pwi")) return filename;
                }
                filename = addOrUpdateFileCount(filename);
            }
        }
        // adding or update a number at the end of the filename
        private static string addOrUpdateFileCount(string filename)
        {
            // Create a new Regex object
            Regex reg = new Regex(@"\D+\d+$", RegexOptions.IgnoreCase);
            // The pattern needs at least one non-digit before the trailing digits, so a name made
            // only of digits takes the else branch; for example, 123 becomes 1231.
            if (reg.IsMatch(filename))
            {
                // Returns the trailing run of ASCII digits, such as "9" for notes9.
                string filenumber = extractEndingNumber(filename);
                if (filenumber.Length > 0)
                {
                    // Drops the digits from the end; notes9 gives notes, which becomes notes10
                    // below.
                    string file = filename.Substring(0, filename.Length - filenumber.Length);
                    try
                    {
                        // The parse goes through Int32, the type of count. A number too large even
                        // for it throws, and that error reaches the message box in Main.
                        int count = Convert.ToInt32(filenumber, CultureInfo.CurrentCulture);
                        // Leading zeros are lost in the round trip through int: notes007 becomes
                        // notes8.
                        count = count + 1;
                        filename = file + count.ToString();
                    }
                    catch (ArgumentNullException )
                    {
                    }
                    catch (ArgumentException )
                    {
                    }
                }
            }
            else
            {
                filename = filename + "1";
            }
            return filename;
        }
        /// <summary>
        /// Walks backwards from the last character and prepends each digit until the first
        /// non-digit: a1b23 gives "23", a name with no trailing digit gives "", and an empty name
        /// gives "".
        /// </summary>
        private static string extractEndingNumber(string filename)
        {
            StringBuilder sb = new StringBuilder(16);
            if (filename.Length == 0) return "";
            int index = filename.Length - 1;
            char[] chars = filename.ToCharArray();
            while (index >= 0)
            {
                if (chars[index] >= '0' && chars[index] <= '9')
                {
                    sb.Insert(0, chars[index]);
                }
                else
                {
                    return sb.ToString();
                }
                index--;
            }
            return sb.ToString();
        }
        private static bool isFileNameFoundInDirectory(string filename)
        {
            // File.Exists is false for a directory, so a folder that has the note's name counts as
            // a free name.
            if (File.Exists(filename)) return true;
            return false;
        }

        // read the new note each time setting
        private static bool createANewNoteEachTime()
        {
            // An empty setting means false. Any other value goes through Convert.ToBoolean, so
            // text other than true or false throws and is reported by Main.
            string setting = readApplicationConfigNewNoteEachTime();
            if (setting.Length != 0)
            {
                return System.Convert.ToBoolean(setting, CultureInfo.CurrentCulture);
            }
            return false;
        }

        // find the local briefcase path
        private static string getLocalbriefcasePath()
        {
            // The config override wins; the registry is read only when the override is empty.
            string briefcasePath = readApplicationConfigPathOverride();

            // read the briefcase path from the registry when no override is set
            if (briefcasePath.Length == 0) briefcasePath = readLocalPCRegistry();
            if (testPath(briefcasePath))
            {
                return briefcasePath ;
            }

            // test for a leading \ at the front of the briefcasePath
            char[] briefcasePathArray = briefcasePath.ToCharArray(); 
            // A path that begins with a backslash is treated as relative to My Documents, which is
            // put in front of it before it is tested again.
            if (briefcasePathArray.Length > 0 && briefcasePathArray[0].CompareTo('\\') == 0)  // on pocketpc the path starts with a \ --> add the path of my documents
            { 
                // path from the register doesn't work based on the operating system
                string mydocPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (mydocPath.Length == 0)
                {
                    MessageBox.Show("Error no path to My Documents found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                }
                // briefcasePath found, add this path to the mydocPath
                briefcasePath = mydocPath + briefcasePath;
                if (testPath(briefcasePath))
                {
                    return briefcasePath;
                }
            }
            // test briefcasePath 
            if (testPath(briefcasePath))
            {
                return briefcasePath;
            }
            // no briefcasePath found
            return "";
        }
        // read a setting from the application config
        private static string getAppSettings(string key)
        {
            // AppSettingsReader throws when the key is missing or config cannot be read, and both
            // cases become "". Every caller treats "" as not set.
            try 
            {
                AppSettingsReader configs = new AppSettingsReader ( );
                return configs.GetValue (key, typeof (string)).ToString ( );
            }
            catch (ConfigurationException)
            {
                return "";
            }
            catch(InvalidOperationException)
            {
                return "";
            }
        }
        // read app setting briefcase path override
        private static string readApplicationConfigPathOverride()
        {
            return getAppSettings("LocalbriefcasePathOverride");
        }
        // read note name
        private static string readApplicationNoteName()
        {
            return getAppSettings("NoteName");
        }


        // read new note setting
        private static string readApplicationConfigNewNoteEachTime()
        {
            return getAppSettings("NewNoteEachTime");
        }

        // read the local pc registry for a briefcase path
        private static string readLocalPCRegistry()
        {
            // First reads the last connected device's name, then that device's Synchronization key
            // for Briefcase Path. A missing key or value makes a call on null throw, which sends
            // control to the device-id fallback in the catch.
            RegistryKey rk = null;
            RegistryKey subKey = null;
            try
            {
                rk = Registry.CurrentUser;
                subKey = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows CE Services\\");
                String devicename = subKey.GetValue("Last Device").ToString();
                // close the active subkey
                subKey.Close();
                subKey = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows CE Services\\Partners\\" + devicename + "\\Services\\Synchronization");
                String briefcasePath = subKey.GetValue("Briefcase Path").ToString();
                subKey.Close();
                return briefcasePath;
            }
            catch
            {
                try
                {
                    // The device id is formatted as lowercase hex to form the partner key name;
                    // for example, 255 gives "ff".
                    int device = CeGetDeviceId();
                    // An empty result fails testPath, because DirectoryInfo rejects "".
                    // getLocalbriefcasePath then returns "" and Main shows its no-path message.
                    if (device < 1) return "";
                    String deviceid = String.Format(CultureInfo.CurrentCulture, "{0:x}", device);
                    subKey = rk.OpenSubKey("SOFTWARE\\Microsoft\\Windows CE Services\\Partners\\" + deviceid + "\\Services\\Synchronization");
                    String briefcasePath = subKey.GetValue("Briefcase Path").ToString();
                    subKey.Close();
                    return briefcasePath;
                }
                catch (System.Security.SecurityException)
                {
                    // Every failure of the fallback, including a missing native library, is
                    // rethrown unchanged and reaches the message box in Main.
                    throw;
                }
                catch (ArgumentException)
                {
                    throw;
                }
                catch (InvalidOperationException)
                {
                    throw;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    throw;
                }
                catch (SystemException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Test if the path exists
        /// </summary>
        private static bool testPath(string path)
        {
            try
            {
                
                // A path that DirectoryInfo rejects throws here and lands in the catch, which
                // returns false.
                DirectoryInfo dirInf = new DirectoryInfo(path);

                // return true if the directory exist
                if( dirInf.Exists )
                {
                    return true;
                }
                // otherwise check if it is a directory by execute the cd command if its a file the function will fail
                Process process = new Process();
                
                // find command with the correct shell environment variable COMSPEC -> cmd
                // if no variable found use cmd.exe
                string binpath = System.Environment.GetEnvironmentVariable("COMSPEC");
                if (binpath.Length == 0) binpath = "cmd.exe";
                process.StartInfo.FileName = binpath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();
                StreamWriter stdin = process.StandardInput;
                StreamReader stdout = process.StandardOutput;
                StreamReader stderr = process.StandardError;
                stdin.AutoFlush = true;
                // Double quotes are removed from the path and it is wrapped in new ones, so spaces
                // are kept; exit then ends the shell so the read below can finish.
                stdin.Write("cd \"" + path.Replace("\"", "") + "\"" + Environment.NewLine);
                stdin.Write("exit" + Environment.NewLine);
                // ReadToEnd returns once the shell exits and closes its error stream; a cd into a
                // file or a missing folder makes the shell print an error there.
                string stderrdata = stderr.ReadToEnd();
                if (!process.HasExited) process.Kill();
                stdin.Close();
                stdout.Close();
                stderr.Close();
                process.Close();
                if (stderrdata.Length != 0) return false;
                return true;
            }
            catch (Exception)
            {
                // Any failure while starting or talking to the shell counts as the path not
                // existing.
                return false;
            }

        }
    }
}
