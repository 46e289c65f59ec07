/*
 * Synchronizes .cn note files between the current local notes folder and a Windows Mobile device
 * over RAPI. Sync starts a connection attempt, and a timer polls until the device is connected;
 * then OnConnected reads the device notes folder from the device registry and loads the previous
 * sync history list. It builds a script of ScriptAction steps and per-kind counters, asks the user
 * to confirm, opens a log and hands the script to a SyncProgress dialog. DoAction runs one step at
 * a time and records each copied name in the new history. StopSync, or AbortSync which calls it,
 * saves that history locally and on the device, deletes the previous one, raises OnEndSync and
 * disconnects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO;

using OpenNETCF.Desktop;
using OpenNETCF.Desktop.Communication;

namespace ObveTro
{
    /// <summary>
    /// Holds all sync state in fields shared across the connect, plan, execute and stop phases, so
    /// only one sync can be in flight per instance.
    /// </summary>
    class SyncManager : Component, IDisposable
    {
        /// <summary>
        /// Raised once by StopSync with the planned number of changes on the device and on the PC.
        /// </summary>
        public delegate void EndSync(object sender, SyncEventArgs e);
        public event EndSync OnEndSync;

        /// <summary>
        /// One planned step; name is a note name without folder or extension, and the three
        /// timestamps are filled only for CopyFromDevice so DoAction can stamp them onto the
        /// downloaded copy.
        /// </summary>
        public struct ScriptAction
        {
            public string name;
            public ScriptCommand command;
            public DateTime CreateTimeUtc;
            public DateTime LastAccessTimeUtc;
            public DateTime LastWriteTimeUtc;
        }

        /// <summary>
        /// Log steps carry their text in ScriptAction.name and are written to the log without
        /// touching any file.
        /// </summary>
        public enum ScriptCommand
        {
            CopyToDevice = 0,
            CopyFromDevice = 1,
            DeleteOnDevice = 2,
            DeleteLocal = 3,
            Log = 4
        }

        // After 5 attempts we give up on connecting
        const int retries = 5;
        /// <summary>
        /// Single RAPI connection used for every device registry, file and process call below.
        /// </summary>
        private RAPI rapi;
        /// <summary>
        /// Drives connection polling; its Interval is never set, so it ticks at the Windows Forms
        /// default of 100 ms.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// True from Sync until timer_Tick sees a connection or gives up.
        /// </summary>
        private bool connecting;
        /// <summary>
        /// Set only around the deliberate disconnect in StopSync so rapi_RAPIDisconnected does not
        /// report it as a lost connection.
        /// </summary>
        private bool disconnecting;
        /// <summary>
        /// True while a sync is in progress; every early exit clears it before disconnecting, which
        /// keeps the disconnect handler quiet.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Once built, entry 0 is always a Log step, so a count of one means there is nothing to
        /// do.
        /// </summary>
        public List<ScriptAction> script;
        /// <summary>
        /// Note names from the previous history file, or null when there is no path or it could not
        /// be read.
        /// </summary>
        private List<string> oldSyncList;
        /// <summary>
        /// Names known to match on both sides after this run: equal-dated notes found while
        /// planning, plus each note DoAction copies successfully.
        /// </summary>
        private List<string> newSyncList;
        /// <summary>
        /// Timestamped path of the history file StopSync writes and records in the registry.
        /// </summary>
        private string newSyncFile;
        private string localPath;
        private string devicePath;
        /// <summary>
        /// History path read from the registry at connect time; StopSync deletes this file once the
        /// new one is written.
        /// </summary>
        private string lastSyncFile;
        /// <summary>
        /// Device copy of the previous history; stays null in merge mode unless the history check
        /// ran, so StopSync only deletes it when set.
        /// </summary>
        private string lastDeviceSync;
        private int copyToDeviceCount;          // Number of notes that will be copied to device
        private int copyFromDeviceCount;        // Number of notes that will be copied from device
        private int deleteFromPCCount;          // Number of notes that will be deleted from PC
        private int deleteFromDeviceCount;      // Number of notes that will be deleted from device
        /// <summary>
        /// Connection polls so far; reset to 0 by Sync.
        /// </summary>
        private int retryCount;
        /// <summary>
        /// When true, notes are only unioned: newer or one-sided files are copied and nothing is
        /// deleted.
        /// </summary>
        private bool merge;
        /// <summary>
        /// Null when the log could not be opened; Log then silently does nothing.
        /// </summary>
        private StreamWriter logWriter;
        private NoteListView noteListView;
        private bool disposed;
                        
        /// <summary>
        /// Releases the RAPI connection and timer and clears the script once; later calls only set
        /// the flag again.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                rapi.Dispose();
                script.Clear();
                timer.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Wires the RAPI connect and disconnect events and creates an idle timer; nothing touches
        /// the device until Sync is called.
        /// </summary>
        public SyncManager(NoteListView parent)
        {
            noteListView = parent;
            parent.AddComponent(this);
            rapi = new RAPI();
            script = new List<ScriptAction>();
            rapi.RAPIConnected += rapi_RAPIConnected;
            rapi.RAPIDisconnected += rapi_RAPIDisconnected;
            timer = new Timer();
            // Kept off until Sync starts polling, so ticks do nothing before a sync is requested.
            timer.Enabled = false;
            timer.Tick += timer_Tick;
            merge = false;
            disconnecting = false;
        }

        /// <summary>
        /// Reacts only to an unexpected drop during a sync; deliberate disconnects and idle periods
        /// fall through the two checks.
        /// </summary>
        private void rapi_RAPIDisconnected()
        {
            if (disconnecting)
            {
                return;
            }
            if (!syncing)
            {
                return;
            }
            MessageBox.Show("Connection to mobile device has been lost");
            // After the lost-connection message this also shows "Sync cancelled", and StopSync
            // then keeps the old history names so no deletions are inferred next time.
            AbortSync(false);
        }

        /// <summary>
        /// Runs ObveTroStart.exe from the install folder recorded in the device registry, with
        /// message as its command line; returns quietly if the key, the folder value or the
        /// executable is missing.
        /// </summary>
        public void SendMessageToDevice(string message)
        {
            CERegistryKey regKey;
            regKey = CERegistry.CurrentUser.OpenSubKey(@"Software\QuaraTra\ObveTro\Installation\");
            if (regKey == null)
            {
                return;
            }
            string appDir = (string)regKey.GetValue("Directory", null);
            if (!String.IsNullOrEmpty(appDir))
            {
                // The directory value is expected without a trailing backslash, since one is added
                // here.
                string fileName = appDir + @"\ObveTroStart.exe";
                if (rapi.DeviceFileExists(fileName))
                {
                    // Failures to start the process are swallowed, so callers get no signal that
                    // the message was not delivered.
                    try
                    {
                        // Use CreateProcess to send a message to the device.
                        rapi.CreateProcess(fileName, message);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Empty on purpose; connection is detected by polling rapi.Connected in timer_Tick.
        /// </summary>
        private void rapi_RAPIConnected()
        { 
        }

        /// <summary>
        /// Polls only while connecting; once connected it stops the timer before calling
        /// OnConnected so no further tick can re-enter the sync.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (connecting)
            {
                if (rapi.Connected)
                {
                    connecting = false;
                    timer.Enabled = false;
                    // Runs on the UI thread inside the tick and does not return until the
                    // confirmation and progress dialogs are closed.
                    OnConnected();
                    return;
                }
                // Pre-increment from 0 means the sixth tick without a connection gives up, about
                // 600 ms at the default interval.
                if (++retryCount > retries)
                {
                    connecting = false;
                    timer.Enabled = false;
                    MessageBox.Show("No device detected. Please connect your Windows Mobile device to this computer", "ObveTro");
                }
            }
        }

        // Try to sync notes with a device
        public bool Sync(bool merging)
        {
            // Returning true only means a connection attempt started; the result of the sync
            // arrives later through OnEndSync. It returns false when Connect throws.
            try
            {
                timer.Enabled = true;
                connecting = true;
                syncing = true;
                // The caller can ask for merge mode; OnConnected may still switch to merge when no
                // usable history exists.
                merge = merging;
                retryCount = 0;
                rapi.Connect(false, 6);
                return true;
            }
            catch
            {
                // Can't access RAPI
                return false;
            }
        }

        // Called when we've successfully connected to a device
        private void OnConnected()
        {
            // Validates the device notes folder, decides between merge and history-based sync, and
            // builds the script and counters. It then confirms with the user, opens the log and
            // shows the progress dialog. Each failure shows a message, clears syncing and
            // disconnects.
            connecting = false;
            // Find out the directory where notes are stored on the device
            try
            {
                CERegistryKey devicePrefs;
                // Read from the device registry, not the PC, so it fails until the device
                // application has written its preferences.
                devicePrefs = CERegistry.CurrentUser.OpenSubKey(@"Software\QuaraTra\ObveTro\Preferences\");
                if (devicePrefs == null)
                {
                    MessageBox.Show("Unable to access information on mobile device. Please ensure ObveTro has run at least once on your device. Restart ObveTro Desktop Edition and try again.",
                        "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cleared before Disconnect so the disconnect handler returns without treating
                    // this as a lost connection.
                    syncing = false;
                    rapi.Disconnect();
                    return;
                }
                devicePath = (string)devicePrefs.GetValue("Directory", null);
                if (string.IsNullOrEmpty(devicePath))
                {
                    MessageBox.Show("Unable to determine location of ObveTro directory on your mobile device. Please run ObveTro at least once on your device, then try again.",
                        "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    syncing = false;
                    rapi.Disconnect();
                    return;
                }
            }
            catch
            {
                MessageBox.Show("Error accessing your mobile device registry. Please restart your device then try again.",
                    "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                syncing = false;
                rapi.Disconnect();
                return;
            }
            // Connected so start the merge process
            try
            {
                // Checks the folder itself; a stale registry value pointing at a removed folder
                // ends the sync here.
                if (!rapi.DeviceFileExists(devicePath))
                {
                    MessageBox.Show("Can't access ObveTro folder on your Pocket PC: " + devicePath,
                        "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    syncing = false;
                    rapi.Disconnect();
                    return;
                }
                Cursor.Current = Cursors.WaitCursor;
                // Only .cn files are considered on either side, so other files in the folders are
                // never copied or deleted.
                string syncPath = devicePath + @"\*.cn";
                OpenNETCF.Desktop.Communication.FileList deviceFiles = rapi.EnumFiles(syncPath);
                // Check for the sync history file in the PC notes folder. A log of the last sync is stored in a file
                // such as cnsync-2006-01-01-06-43-25.lst. It contains one entry per line.
                // A copy is also saved in the notes folder on the device.
                lastSyncFile = RegistryManager.ReadString("Sync", "List", null);
                // An empty history file yields an empty list rather than null, so an empty history
                // still allows history-based deletions.
                oldSyncList = LoadSyncList(lastSyncFile);
                // Prepare to create a new sync file
                newSyncList = new List<string>();
                lastDeviceSync = null;
                if (!merge)
                {
                    // History mode needs a recorded path, an existing file and a readable list; if
                    // any is missing, nothing could tell a deletion from a new note, so merge is
                    // forced.
                    merge = (String.IsNullOrEmpty(lastSyncFile) || !File.Exists(lastSyncFile) || oldSyncList == null);
                }
                if (!merge)
                {
                    // Pre-sizes at 1.2 times the old list's capacity, e.g. 50 becomes 60, since
                    // the new history is usually about the same size.
                    newSyncList.Capacity = oldSyncList.Capacity * 6 / 5;
                    // Check for last sync file on device
                    string basicName = FileManager.NameFromPath(lastSyncFile);  // The path from the registry might not be accurate on this device. Utilize the device path to confirm it.
                    // The device copy shares the history file's base name, rebuilt under the
                    // device folder; NameFromPath drops the folder and extension, so ".lst" is
                    // added back.
                    lastDeviceSync = devicePath + @"\" + basicName + ".lst";
                    // If this device lacks the matching history copy, the history may belong to
                    // another device, so merge mode avoids deleting notes based on it.
                    merge = !rapi.DeviceFileExists(lastDeviceSync);
                }
                string currentDir = NoteListView.CurrentDirectory;
                // A new name per run at one-second resolution; SaveSyncList refuses to overwrite,
                // so two syncs in the same second would keep the first file.
                newSyncFile = currentDir + @"\cnsync-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss").Replace('/', '-') + ".lst";
                // StreamWriter is opened with append false later, so this log holds only the
                // latest run.
                string logFile = currentDir + @"\cnsync.log";
                // Prepare a list of the things we want to do
                localPath = NoteListView.CurrentDirectory;
                // Get a list of the local notes
                DirectoryInfo localDir = new DirectoryInfo(localPath);
                FileInfo[] localFiles = localDir.GetFiles("*.cn");
                // The script and counters are rebuilt from scratch on every connect, so nothing
                // from an earlier run leaks in.
                script.Clear();
                copyFromDeviceCount = 0;
                copyToDeviceCount = 0;
                deleteFromDeviceCount = 0;
                deleteFromPCCount = 0;
                ScriptAction action;
                // This leading Log step is what makes a script of length 1 mean "already in sync".
                action = new ScriptAction();
                action.command = ScriptCommand.Log;
                action.name = merge ? "Merging" : "Synchronizing";
                script.Add(action);
                // Merge pass: local notes are compared with device notes by name, and the newer
                // copy wins with a 20 second tolerance; a second pass adds device-only notes. No
                // delete steps are ever planned here.
                if (merge)
                {
                    if (localFiles != null)
                    {
                        foreach (FileInfo localFile in localFiles)
                        {
                            // Checked once per file; a drop while planning ends the method with
                            // just a message.
                            if (!rapi.Connected)
                            {
                                Cursor.Current = Cursors.Default;
                                MessageBox.Show("Device has become disconnected.", "ObveTro");
                                return;
                            }
                            ScriptAction step;
                            step = new ScriptAction();
                            // Names are stored without extension, so DoAction appends ".cn" to
                            // build both paths.
                            step.name = FileManager.NameFromPath(localFile.Name);
                            FileInformation deviceFile = FindOnDevice(localFile.Name, deviceFiles);
                            if (deviceFile != null)
                            {
                                // There's a note with this name on the device
                                if (deviceFile.LastWriteTimeUtc != localFile.LastWriteTimeUtc)
                                {
                                    // Example: device written 10:00:30 and PC 10:00:00 gives more
                                    // than 20 seconds, so CopyFromDevice; device at 10:00:15 falls
                                    // inside the window and the note counts as in sync.
                                    if (deviceFile.LastWriteTimeUtc > localFile.LastWriteTimeUtc.AddSeconds(20))
                                    {
                                        // Needs downloading from device
                                        step.command = ScriptCommand.CopyFromDevice;
                                        // Device timestamps are saved so DoAction can give the
                                        // local copy identical times, otherwise the next run would
                                        // see the PC copy as newer.
                                        step.CreateTimeUtc = deviceFile.CreateTimeUtc;
                                        step.LastAccessTimeUtc = deviceFile.LastAccessTimeUtc;
                                        step.LastWriteTimeUtc = deviceFile.LastWriteTimeUtc;
                                        script.Add(step);
                                        copyFromDeviceCount++;
                                    }
                                    else if (deviceFile.LastWriteTimeUtc < localFile.LastWriteTimeUtc.AddSeconds(-20))
                                    {
                                        // Needs uploading to device
                                        step.command = ScriptCommand.CopyToDevice;
                                        script.Add(step);
                                        copyToDeviceCount++;
                                    }
                                    else
                                    {
                                        // File dates must be almost identical
                                        newSyncList.Add(step.name);
                                    }
                                }
                                else
                                {
                                    // Exactly equal times need no step, but the name still enters
                                    // the new history.
                                    newSyncList.Add(step.name);
                                }
                            }
                            else
                            {
                                // File only exists locally - copy to the device
                                step.command = ScriptCommand.CopyToDevice;
                                copyToDeviceCount++;
                                script.Add(step);
                            }
                        }
                    }
                    // Notes found on both sides were decided in the first pass; this pass only
                    // handles notes that exist just on the device.
                    if (deviceFiles != null)
                    {
                        foreach (FileInformation deviceFile in deviceFiles)
                        {
                            if (!rapi.Connected)
                            {
                                Cursor.Current = Cursors.Default;
                                MessageBox.Show("Device has become disconnected.", "ObveTro");
                                return;
                            }
                            ScriptAction step;
                            step = new ScriptAction();
                            step.name = FileManager.NameFromPath(deviceFile.FileName);
                            FileInfo localFile = FindLocal(deviceFile.FileName, localFiles);
                            if (localFile == null)
                            {
                                // File found on device but not locally
                                step.command = ScriptCommand.CopyFromDevice;
                                step.CreateTimeUtc = deviceFile.CreateTimeUtc;
                                step.LastAccessTimeUtc = deviceFile.LastAccessTimeUtc;
                                step.LastWriteTimeUtc = deviceFile.LastWriteTimeUtc;
                                copyFromDeviceCount++;
                                script.Add(step);
                            }
                        }
                    }
                }
                else
                {
                    // Analyses local files first, comparing with remote. files deleted during last
                    // sync get deleted from the device and are no longer in the new sync history.
                    if (localFiles != null)
                    {
                        foreach (FileInfo localFile in localFiles)
                        {
                            if (!rapi.Connected)
                            {
                                Cursor.Current = Cursors.Default;
                                MessageBox.Show("Device has become disconnected.", "ObveTro");
                                return;
                            }
                            FileInformation deviceFile = FindOnDevice(localFile.Name, deviceFiles);
                            ScriptAction step;
                            step = new ScriptAction();
                            step.name = FileManager.NameFromPath(localFile.Name);
                            // If the same name, but different date, pick the newer
                            if (deviceFile != null)
                            {
                                // There's a note with this name on the device
                                if (deviceFile.LastWriteTimeUtc != localFile.LastWriteTimeUtc)
                                {
                                    // Can't trust seconds because some file systems have rounding errors, but minutes is probably OK
                                    if (deviceFile.LastWriteTimeUtc > localFile.LastWriteTimeUtc.AddMinutes(1))
                                    {
                                        // Needs downloading from device
                                        step.command = ScriptCommand.CopyFromDevice;
                                        step.CreateTimeUtc = deviceFile.CreateTimeUtc;
                                        step.LastAccessTimeUtc = deviceFile.LastAccessTimeUtc;
                                        step.LastWriteTimeUtc = deviceFile.LastWriteTimeUtc;
                                        copyFromDeviceCount++;
                                        script.Add(step);
                                    }
                                    else if (deviceFile.LastWriteTimeUtc < localFile.LastWriteTimeUtc.AddMinutes(-1))
                                    {
                                        // Needs uploading to device
                                        step.command = ScriptCommand.CopyToDevice;
                                        copyToDeviceCount++;
                                        script.Add(step);
                                    }
                                    else
                                    {
                                        // File dates must be almost identical
                                        newSyncList.Add(step.name);
                                    }
                                }
                                else
                                {
                                    newSyncList.Add(step.name);
                                }
                            }
                            else if (oldSyncList.Contains(step.name))
                            {
                                // File only exists locally, but was on last sync - delete it
                                step.command = ScriptCommand.DeleteLocal;
                                deleteFromPCCount++;
                                script.Add(step);
                            }
                            else
                            {
                                // File only exists locally - copy to the device
                                step.command = ScriptCommand.CopyToDevice;
                                copyToDeviceCount++;
                                script.Add(step);
                            }
                        }
                    }
                    if (deviceFiles != null)
                    {
                        foreach (FileInformation deviceFile in deviceFiles)
                        {
                            if (!rapi.Connected)
                            {
                                Cursor.Current = Cursors.Default;
                                MessageBox.Show("Device has become disconnected.", "ObveTro");
                                return;
                            }
                            ScriptAction step;
                            step = new ScriptAction();
                            step.name = FileManager.NameFromPath(deviceFile.FileName);
                            FileInfo localFile = FindLocal(deviceFile.FileName, localFiles);
                            if (localFile == null)
                            {
                                // File found on device but not locally
                                // Find out if it existed last time, or is new on the device
                                // This file was here last time we sync'd
                                if (oldSyncList.Contains(step.name))
                                {
                                    // Delete since it's gone from the PC
                                    step.command = ScriptCommand.DeleteOnDevice;
                                    deleteFromDeviceCount++;
                                    script.Add(step);
                                }
                                else
                                {
                                    step.command = ScriptCommand.CopyFromDevice;
                                    step.CreateTimeUtc = deviceFile.CreateTimeUtc;
                                    step.LastAccessTimeUtc = deviceFile.LastAccessTimeUtc;
                                    step.LastWriteTimeUtc = deviceFile.LastWriteTimeUtc;
                                    copyFromDeviceCount++;
                                    script.Add(step);
                                }
                            }
                        }
                        // Only the history pass clears the device listing; the merge pass leaves
                        // it.
                        deviceFiles.Clear();
                    }
                }
                // With nothing planned, StopSync(true) still writes a new history of the matching
                // names and removes the old history.
                if (script.Count <= 1)
                {
                    StopSync(true);
                    Cursor.Current = Cursors.Default;
                    MessageBox.Show("Notes are already synchronized.", "ObveTro");
                    return;
                }
                else
                {
                    // Only non-zero counters contribute a line, with singular and plural wording.
                    string synopsis = string.Empty;
                    if (copyFromDeviceCount > 0)
                    {
                        if (copyFromDeviceCount == 1)
                        {
                            synopsis += "One note will be copied from device to PC.\n";
                        }
                        else
                        {
                            synopsis += copyFromDeviceCount.ToString() + " notes will be copied from device to PC.\n";
                        }
                    }
                    if (copyToDeviceCount > 0)
                    {
                        if (copyToDeviceCount == 1)
                        {
                            synopsis += "One note will be copied from PC to device.\n";
                        }
                        else
                        {
                            synopsis += copyToDeviceCount.ToString() + " notes will be copied from PC to device.\n";
                        }
                    }
                    if (deleteFromDeviceCount > 0)
                    {
                        if (deleteFromDeviceCount == 1)
                        {
                            synopsis += "One note will be deleted from device.\n";
                        }
                        else
                        {
                            synopsis += deleteFromDeviceCount.ToString() + " notes will be deleted from device.\n";
                        }
                    }
                    if (deleteFromPCCount > 0)
                    {
                        if (deleteFromPCCount == 1)
                        {
                            synopsis += "One note will be deleted from PC.";
                        }
                        else
                        {
                            synopsis += deleteFromPCCount.ToString() + " notes will be deleted from PC.";
                        }
                    }
                    Cursor.Current = Cursors.Default;
                    // Cancelling disconnects without touching history, so the previous history
                    // file stays in place for the next attempt.
                    if (DialogResult.OK != MessageBox.Show("Ready to synchronize.\n\n" + synopsis, "ObveTro",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1))
                    {
                        syncing = false;
                        rapi.Disconnect();
                        return;
                    }
                    try
                    {
                        // Opened only after the user confirms; if opening fails, the sync still
                        // runs without a log.
                        logWriter = new StreamWriter(logFile, false, Encoding.Default, 1024);
                        logWriter.WriteLine("ObveTro Sync Log");
                        logWriter.WriteLine("Started on " + DateTime.Now.ToShortDateString() + " at " + DateTime.Now.ToLongTimeString());
                    }
                    catch (Exception)
                    {
                        logWriter = null;
                    }
                }
            }
            catch (AccessViolationException)
            {
                MessageBox.Show("Unable to access device memory. Please check your device connection and try again.", "ObveTro");
                syncing = false;
                rapi.Disconnect();
                return;
            }
            catch (Exception exc)
            {
                MessageBox.Show("Unable to sync due to an error. " + exc.Message, "ObveTro");
                syncing = false;
                rapi.Disconnect();
                return;
            }
            // Show sync UI
            SyncProgress syncForm = new SyncProgress(this, script);
            Cursor.Current = Cursors.Default;
            syncForm.ShowDialog();
            syncForm.Dispose();
        }

        /// <summary>
        /// Linear search by bare note name, folder and extension removed; returns the first match,
        /// or null for a null or empty list. The == comparison is ordinal and case-sensitive.
        /// </summary>
        private FileInformation FindOnDevice(string path, OpenNETCF.Desktop.Communication.FileList list)
        {
            if (list == null)
            {
                return null;
            }
            if (list.Count == 0)
            {
                return null;
            }
            string name = FileManager.NameFromPath(path);
            foreach (FileInformation fi in list)
            {
                if ((FileManager.NameFromPath(fi.FileName)) == name)
                {
                    return fi;
                }
            }
            return null;
        }

        /// <summary>
        /// Mirror of FindOnDevice for the local FileInfo array, with the same case-sensitive
        /// bare-name match and null results.
        /// </summary>
        private FileInfo FindLocal(string path, FileInfo[] files)
        {
            if (files == null)
            {
                return null;
            }
            if (files.Length == 0)
            {
                return null;
            }
            string name = FileManager.NameFromPath(path);
            foreach (FileInfo fi in files)
            {
                if ((FileManager.NameFromPath(fi.Name)) == name)
                {
                    return fi;
                }
            }
            return null;
        }

        // Loads a sync history log file from disk
        // One entry for each note sync'd, a list of note names excluding folder and extension
        private List<string> LoadSyncList(string path)
        {
            // Returns null for no path or on a read error (after a message), which makes
            // OnConnected fall back to merge.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            List<string> list = new List<string>();
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    string line;
                    // Each line is taken as is, so blank lines become empty-name entries.
                    while ((line = reader.ReadLine()) != null)
                    {
                        list.Add(line);
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show("Problem reading sync history file. " + exc.Message, "ObveTro");
                return null;
            }
            return list;
        }

        // Save a file and copy to device
        private bool SaveSyncList(List<string> list, string path)
        {
            // Refuses to overwrite an existing file and returns false without a message; errors
            // while writing or copying are reported without a continue option.
            if (File.Exists(path))
            {
                return false;
            }
            string basicName = FileManager.NameFromPath(path);
            // The device copy uses the same base name with ".lst" under the device notes folder,
            // matching how OnConnected looks it up next time.
            string deviceName = devicePath + "\\" + basicName + ".lst";
            try
            {
                using (StreamWriter output = File.CreateText(path))
                {
                    foreach (string item in list)
                    {
                        output.WriteLine(item);
                    }
                    output.Close();
                }
            }
            catch (Exception exc)
            {
                HandleSyncError("Error while saving sync history: " + exc.Message, "file path: " + path, false);
                return false;
            }
            // Try to copy the file to the device
            try
            {
                // Overwrite is true, so an older device copy with the same name is replaced.
                rapi.CopyFileToDevice(path, deviceName, true);
            }
            catch (Exception exc)
            {
                HandleSyncError("Error while copying sync history to device: " + exc.Message, "device file path: " + deviceName, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Silently drops lines when no log is open, so callers need no null checks.
        /// </summary>
        protected void Log(string line)
        {
            if (logWriter == null)
            {
                return;
            }
            logWriter.WriteLine(line);
        }

        /// <summary>
        /// Runs the script step at scriptIndex. It returns false when the sync must stop, true when
        /// the next step may run. On an exception the user chooses: OK skips the step and returns
        /// true, Cancel aborts with AbortSync(true).
        /// </summary>
        public bool DoAction(int scriptIndex)
        {
            // Log steps need no connection, so they are handled before the connection check.
            if (script[scriptIndex].command == ScriptCommand.Log)
            {
                Log(script[scriptIndex].name);
                return true;
            }
            // Returns false here without calling AbortSync or StopSync.
            if (!rapi.Connected)
            {
                Log("Device connection lost");
                MessageBox.Show("Device connection lost - sync can not continue", "ObveTro", MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
                return false;
            }
            string logLine = script[scriptIndex].name;
            // Note names are stored without the extension, so ".cn" is added back.
            string deviceFile = this.devicePath + @"\" + script[scriptIndex].name + ".cn";
            string localFile = this.localPath + @"\" + script[scriptIndex].name + ".cn";
            try
            {
                ScriptAction action;
                action = script[scriptIndex];
                switch (action.command)
                {
                    case ScriptCommand.CopyFromDevice:
                        logLine += " - copied from device";
                        // Overwrites the local file, then copies the device's creation, write and
                        // access times onto it so the next comparison sees equal times.
                        rapi.CopyFileFromDevice(localFile, deviceFile, true);
                        DateTime date = action.CreateTimeUtc;
                        logLine += " created " + date.ToShortDateString() + " " + date.ToLongTimeString();
                        File.SetCreationTimeUtc(localFile, date);
                        date = action.LastWriteTimeUtc;
                        logLine += " modified " + date.ToShortDateString() + " " + date.ToLongTimeString();
                        File.SetLastWriteTimeUtc(localFile, date);
                        date = action.LastAccessTimeUtc;
                        logLine += " accessed " + date.ToShortDateString() + " " + date.ToLongTimeString();
                        File.SetLastAccessTimeUtc(localFile, date);
                        Log(logLine);
                        // Only a successful copy reaches this line, so failed steps leave the name
                        // out of the new history.
                        newSyncList.Add(script[scriptIndex].name);
                        break;
                    case ScriptCommand.CopyToDevice:
                        logLine += " - copied to device";
                        rapi.CopyFileToDevice(localFile, deviceFile, true);
                        DateTime createTime = File.GetCreationTimeUtc(localFile);
                        logLine += " created " + createTime.ToShortDateString() + " " + createTime.ToLongTimeString();
                        DateTime writeTime = File.GetLastWriteTimeUtc(localFile);
                        logLine += " modified " + writeTime.ToShortDateString() + " " + writeTime.ToLongTimeString();
                        DateTime accessTime = File.GetLastAccessTimeUtc(localFile);
                        logLine += " accessed " + accessTime.ToShortDateString() + " " + accessTime.ToLongTimeString(); ;
                        // Pushes the PC times onto the device copy for the same reason, keeping
                        // both write times equal.
                        rapi.SetDeviceFileTimesUtc(deviceFile, createTime, accessTime, writeTime);
                        Log(logLine);
                        newSyncList.Add(script[scriptIndex].name);
                        break;
                    // Delete steps never add the name to the new history, so the note drops out of
                    // it.
                    case ScriptCommand.DeleteLocal:
                        logLine += " - deleted from PC";
                        // Logged before deleting, so the log shows the delete even when it then
                        // throws.
                        Log(logLine);
                        File.Delete(localFile);
                        break;
                    case ScriptCommand.DeleteOnDevice:
                        logLine += "  - deleted from Device";
                        Log(logLine);
                        rapi.DeleteDeviceFile(deviceFile);
                        break;
                }
                return true;
            }
            catch (Exception exc)
            {
                if (!HandleSyncError("Error during sync. " + exc.Message, "Sync action was " + (script[scriptIndex].command.ToString()) +
                    ", file " + script[scriptIndex].name, true))
                {
                    AbortSync(true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Joins message and location with a space. With tryContinue it asks OK/Cancel and returns
        /// true only for OK; otherwise it just informs and returns false.
        /// </summary>
        private bool HandleSyncError(string message, string location, bool tryContinue)
        {
            StringBuilder text = new StringBuilder(message);
            if (!string.IsNullOrEmpty(location))
            {
                text.Append(" ");
                text.Append(location);
            }
            if (tryContinue)
            {
                text.Append(". Do you want to try to continue?");
                return MessageBox.Show(text.ToString(), "ObveTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Stop) == DialogResult.OK;
            }
            else
            {
                MessageBox.Show(text.ToString(), "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return false;
            }
        }

        /// <summary>
        /// Finishes the run in order: it ends the log, saves and registers the new history, deletes
        /// the previous history on both sides, and closes the log. Then it raises OnEndSync and
        /// disconnects while disconnecting is set.
        /// </summary>
        public void StopSync(bool success)
        {
            Log("Ended on " + DateTime.Now.ToShortDateString() + " at " + DateTime.Now.ToLongTimeString());
            Log("Sync history file is " + newSyncFile);
            SaveSyncList(newSyncList, newSyncFile);
            // The registry now points at the new file, which is what the next OnConnected loads.
            RegistryManager.WriteString("Sync", "List", newSyncFile);
            newSyncList.Clear();
            if (oldSyncList != null)
            {
                oldSyncList.Clear();
            }
            // Removes the old local history so only the newest file remains.
            if (lastSyncFile != null)
            {
                if (File.Exists(lastSyncFile))
                {
                    File.Delete(lastSyncFile);
                }
            }
            if (lastDeviceSync != null)
            {
                // Only set in history mode, so merge runs started without history leave any device
                // history file alone.
                if (rapi.DeviceFileExists(lastDeviceSync))
                {
                    rapi.DeleteDeviceFile(lastDeviceSync);
                }
            }
            if (logWriter != null)
            {
                logWriter.Flush();
                logWriter.Close();
                logWriter = null;
            }
            // These are planned counts from OnConnected, not a tally of steps that actually
            // succeeded.
            int changesOnDevice = copyToDeviceCount + deleteFromDeviceCount;
            int changesOnPC = copyFromDeviceCount + deleteFromPCCount;
            // Cleared before raising the event and disconnecting so the disconnect handler ignores
            // this disconnect.
            syncing = false;
            OnEndSync(this, new SyncEventArgs(changesOnDevice, changesOnPC));
            // Brackets the disconnect so a synchronously raised RAPIDisconnected is also ignored.
            disconnecting = true;
            rapi.Disconnect();
            disconnecting = false;
        }

        /// <summary>
        /// Ends a sync early while keeping every previously synced name in the history, so notes
        /// skipped by the abort are not later treated as deleted on one side.
        /// </summary>
        public void AbortSync(bool error)
        {
            if (oldSyncList != null)
            {
                // Names can repeat: if old history was A, B, C and A was already copied, the new
                // list is A, A, B, C; Contains-based checks still work.
                newSyncList.AddRange(oldSyncList);
            }
            if (!error)
            { 
                MessageBox.Show("Sync cancelled", "ObveTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            StopSync(false);
        }
    }
}
