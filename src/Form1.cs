/*
 * Runs a background updater: it reads a check value, current version and optional target version
 * from the command line, asks each configured update server for a version list, and downloads and
 * gunzips every file listed for the versions it picks into the program folder. StartWork tries the
 * servers in order on a thread-pool thread, and update does the work for one server. Because
 * update runs off the UI thread, label changes go through Invoke. Once a server has applied at
 * least one version, the main program may be relaunched and the updater exits.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Globalization;

namespace WorkDiaryMatePatcher
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One shared client serves every version-list and file request on all servers.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Target folder for downloaded files and the base that IsInsideFolder checks paths
        /// against.
        /// </summary>
        public string appPath = Path.GetDirectoryName(Application.ExecutablePath);
        public Form1()
        {
            InitializeComponent();
            currentAction.Focus();
            waitGif.Image = Properties.Resources.wait;
            // Begins the update while the form is still being built; StartWork returns at its
            // first await, so the constructor finishes.
            StartWork();
        }

        // Get info on the file you are uncompressing
        public static void Decompress(FileInfo fi)
        {
            // Both streams are declared outside the try so that the finally block can close
            // whichever ones were opened, even if File.Create or decoding throws.
            FileStream? originalFileStream = null;
            FileStream? decompressedFileStream = null;

            try
            {
                originalFileStream = fi.OpenRead();
                string currentFileName = fi.FullName;
                // Removes the last extension to name the output, so "lib.dll.gz" becomes
                // "lib.dll"; an existing file with that name is overwritten.
                string newFileName = currentFileName.Remove(currentFileName.Length - fi.Extension.Length);

                decompressedFileStream = File.Create(newFileName);
                using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                {
                    decompressionStream.CopyTo(decompressedFileStream);
                }
            }
            finally
            {
                originalFileStream?.Dispose();
                decompressedFileStream?.Dispose();
            }

        }

        /// <summary>
        /// Returns true only for paths strictly below baseFolder, comparing case-insensitively, for
        /// example base "C:\App" with "C:\App\a.dll" gives true, while "C:\App" itself or
        /// "C:\AppX\a.dll" gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder that shares the prefix, such as
            // "C:\AppX", from matching.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets code on any thread set the status label by marshalling to the UI thread when
        /// needed.
        /// </summary>
        void SetCurrentActionText(string text)
        {
            if (currentAction.InvokeRequired)
            {
                currentAction.Invoke(new Action(() => currentAction.Text = text));
            }
            else
            {
                currentAction.Text = text;
            }
        }
        /// <summary>
        /// Returns true only if at least one version was applied from this server; "No updates
        /// found" or a failure returns false, so StartWork moves on to the next server.
        /// </summary>
        async Task<bool> update(string server, bool final)
        {
            bool serverFound = false;
            string URLPath = "";
            try
            {
                string[] strArgs = Environment.GetCommandLineArgs();
                // Index 0 is the executable path, so 3, 5 or 6 entries mean 2, 4 or 5 user
                // arguments: check value, current version, then optional target version and launch
                // flag.
                if (strArgs.Length != 3 && strArgs.Length != 6 && strArgs.Length != 5)
                {
                    waitGif.Visible = false;
                    MessageBox.Show("Invalid Command Line Arguments");
                    Application.Exit();
                    return serverFound;
                }
                // The first argument must equal the product of the local year, month and day,
                // multiplied by three.
                int checkHash = DateTime.Now.Year * DateTime.Now.Month * DateTime.Now.Day * 3;
                if (int.Parse(strArgs[1]) != checkHash)
                {
                    waitGif.Visible = false;
                    MessageBox.Show("Invalid Command Line Arguments [SC]");
                    Application.Exit();
                    return serverFound;
                }

                double currentVersion = Double.Parse(strArgs[2], CultureInfo.InvariantCulture);
                // Stays at -100 when no target is given, so only versions newer than the current
                // one are picked.
                double targetVersion = -100.0;
                try
                {
                    targetVersion = Double.Parse(strArgs[3], CultureInfo.InvariantCulture);
                }
                catch
                {

                }

                // Holds the fifth entry; a missing entry leaves it empty and is swallowed by the
                // empty catch.
                string startWorkDiaryMateWithinWDMPatchResolver = "";
                try
                {
                    startWorkDiaryMateWithinWDMPatchResolver = strArgs[4];
                }
                catch
                { }

                double newVersion = 0.0;
                await Task.Delay(3000);
                bool error = false;
                bool updated = false;

                try
                {
                    SetCurrentActionText("Checking for Updates");
                    await Task.Delay(1000);
                    
                    URLPath = server + "/NDWDVersions/";
                    // The ticks query string makes each request URL unique.
                    string httpAddress = URLPath + "NDWDVersion.html" + "?rnd=" + DateTime.UtcNow.Ticks.ToString();
                    string versionList = await httpClient.GetStringAsync(httpAddress);
                    // Each nonempty line is "version,path1,path2,..."; for example
                    // "2.1,v21/app.exe.gz" gives version 2.1 and one file.
                    string[] lines = versionList.Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        string[] data = line.Split(',');
                        newVersion = Double.Parse(data[0], CultureInfo.InvariantCulture);
                        // Lines are handled in list order; every newer version is applied, as is a
                        // version equal to the target even when it is older.
                        if (currentVersion < newVersion || targetVersion == newVersion)
                        {
                            SetCurrentActionText("Downloading updates");
                            await Task.Delay(1000);
                            for (int j = 1; j < data.Length; j++)
                            {
                                string[] dirtree = data[j].Split('/');
                                // Only the second path segment is used, so "v21/app.exe.gz" is
                                // written to appPath\app.exe.gz but downloaded from URLPath +
                                // "v21/app.exe.gz".
                                string fileName = Path.GetFullPath(appPath + @"\" + dirtree[1]);
                                if (!IsInsideFolder(appPath, fileName))
                                {
                                    throw new InvalidDataException("Invalid file name in version list: " + data[j]);
                                }
                                httpAddress = URLPath + data[j];
                                SetCurrentActionText("Downloading Files");
                                // ResponseHeadersRead streams the body straight into the file
                                // instead of buffering it whole.
                                using (HttpResponseMessage response = await httpClient.GetAsync(httpAddress, HttpCompletionOption.ResponseHeadersRead))
                                {
                                    response.EnsureSuccessStatusCode();
                                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                                    {
                                        await response.Content.CopyToAsync(fs);
                                    }
                                }
                                FileInfo fi = new FileInfo(fileName);
                                SetCurrentActionText("Decompressing Files");
                                await Task.Delay(1000);
                                // Writes appPath\app.exe from appPath\app.exe.gz, and the
                                // compressed copy is then deleted.
                                Decompress(fi);
                                SetCurrentActionText("Done");
                                fi.Delete();
                            }

                            updated = true;
                            serverFound = true;
                            // Once the target version has been applied, later lines are ignored.
                            if (targetVersion == newVersion)
                            {
                                break;
                            }
                        }
                    }

                }

                catch (Exception ex)
                {
                    serverFound = false;
                    // Only the last server reports a failure; for earlier servers the error is
                    // silent and the next server is tried.
                    if (final)
                    {
                        waitGif.Invoke(new Action(() => waitGif.Visible = false));
                        MessageBox.Show("Could not check for latest version.\n" + "Error: " + ex.Message + "\nStack Trace: " + ex.StackTrace, "Work Diary Mate Updater");
                        error = true;
                    }
                }

                // After an error was shown, the status labels are left unchanged.
                if (!error)
                {

                    if (updated)
                    {
                        currentAction.Invoke(new Action(() =>
                        {
                            headerLabel.Visible = false;
                            currentAction.Visible = true;
                            currentAction.Text = "Work Diary Mate updated to version " + newVersion.ToString() + ".\n\nWork Diary Mate will reload in a moment.";
                            waitGif.Visible = false;
                            pleaseWaitLabel.Visible = false;
                            exitButton.Text = "Exit";
                            exitButton.Visible = false;
                        }));

                    }
                    else
                    {
                        currentAction.Invoke(new Action(() =>
                        {
                            currentAction.Visible = true;
                            currentAction.Text = "No updates found";
                            waitGif.Visible = false;
                            exitButton.Text = "Exit";
                            exitButton.Visible = true;
                        }));
                    }
                }
                if (serverFound)
                {
                    // The main program is started with an upgrade message unless the fifth
                    // argument is exactly "true".
                    if (startWorkDiaryMateWithinWDMPatchResolver != "true")
                    {
                        Process.Start("workDiaryMate.exe", "\"Work Diary Mate has been upgraded to version " + newVersion.ToString() + "\"");

                    }
                    Application.Exit();
                    return serverFound;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error - " + ex.Message);
            }
            return serverFound;
        }

        private async void StartWork()
        {
            // Run in a background thread
            await Task.Run(async () =>
            {
                string[] updateServers = Properties.Settings.Default.UpdateServers.Split(',');
                for (int i = 0; i < updateServers.Length; i++)
                {
                    // Marks the last server so that only its failure is shown to the user.
                    bool final = i == (updateServers.Length - 1);
                    if (await update(updateServers[i], final))
                    {
                        break;

                    }
                }
            });
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
