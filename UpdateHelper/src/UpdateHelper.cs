/*
 * Runs one update transaction for an installed or portable copy of the application, started as
 * "apply" or "recover" with a work directory and a parent process id. Main checks that the work
 * directory is the one derived from the install path, takes an exclusive lock file and loads
 * transaction.json. Run then picks a step from the saved phase. A fresh apply verifies the signed
 * release, then either runs the new installer or swaps portable files with backups kept under
 * rollback. It launches the new version and waits for a matching health acknowledgement. Phase
 * changes are saved as they happen, so a later recover run, registered under RunOnce, can finish
 * the update, reinstall the previous version or roll back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Contents of owner.json in the work directory; Main requires the product constant, target
/// "production" and kind "portable" or "installed", and uses install and target to derive the
/// expected work directory.
/// </summary>
internal sealed class UpdateOwner
{
    public string product;
    public string install;
    public string kind;
    public string target;
}

/// <summary>
/// Persisted state in transaction.json; phase is compared against prepared, applying, installing,
/// waiting, committed, restoring and rolledBack.
/// </summary>
internal sealed class UpdateTx
{
    public string id;
    public string version;
    public string phase;
    public string error;
    public string userData;
    public string dataDirectory;
    public string previousVersion;
    public string previousHash;
    public string scope;
    public string cacheName;
    /// <summary>
    /// Process ids, 0 when none; setupPid is the installer a recover run waits for.
    /// </summary>
    public int workerPid;
    public int setupPid;
}

/// <summary>
/// payload is base64 JSON of an UpdateRelease, and signature is a base64 RSA SHA-256 signature over
/// exactly those decoded payload bytes.
/// </summary>
internal sealed class UpdateEnvelope
{
    public string payload;
    public string signature;
}

internal sealed class UpdateAsset
{
    /// <summary>
    /// Compared with == against the lowercase SHA-512 hex from Hash, so it must be 128 lowercase
    /// hex characters; size is a byte count.
    /// </summary>
    public string hash;
    public long size;
}

internal sealed class UpdateRelease
{
    public string product;
    public string target;
    public string version;
    /// <summary>
    /// A withdrawn release is rejected by VerifiedRelease even when its signature is valid.
    /// </summary>
    public bool withdrawn;
    public UpdateAsset installer;
    public UpdateAsset index;
}

internal sealed class UpdateItem
{
    /// <summary>
    /// A '/'-separated path relative to the install directory; it must pass Child.
    /// </summary>
    public string path;
    public string hash;
    public long size;
}

internal sealed class UpdateIndex
{
    public string version;
    public UpdateItem[] files;
}

internal sealed class UpdateOwned
{
    /// <summary>
    /// Paths the current portable install owns, read from Inventory when no signed previous index
    /// is staged.
    /// </summary>
    public string[] files;
}

internal sealed class UpdateChange
{
    /// <summary>
    /// A null hash marks a removal; existed tells Rollback whether a file without a backup was
    /// newly added and may be deleted.
    /// </summary>
    public string path;
    public string hash;
    public bool existed;
}

/// <summary>
/// Contents of healthy.json; Healthy accepts it only when both fields match the current
/// transaction.
/// </summary>
internal sealed class UpdateAck
{
    public string id;
    public string version;
}

internal static class UpdateHelper
{
    private const string Product = "com.telvitor.tg-history-archive";
    /// <summary>
    /// MaxJsonLength is 32 * 1024 * 1024 = 33,554,432 characters, above the serializer's default,
    /// so large indexes can be read and written.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    /// <summary>
    /// Install-relative paths that every portable index must list.
    /// </summary>
    private const string Inventory = "resources/tg-update-inventory.json";
    private const string Entry = "TG 历史档案.exe";
    /// <summary>
    /// Set once in Main and shared by every step: work and install are full paths, with install
    /// having no trailing backslash, and txPath is transaction.json inside work.
    /// </summary>
    static string work;
    static string install;
    static string txPath;
    static UpdateOwner owner;
    static UpdateTx tx;

    private static T Read<T>(string path)
    {
        return Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>
    /// Writes the JSON to path + ".new", flushes it through to disk, then swaps it in with
    /// File.Replace or File.Move, so the target is not left half-written; FileMode.Create
    /// overwrites a leftover .new file.
    /// </summary>
    private static void Save(string path, object value)
    {
        string temp = path + ".new";
        using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(value));
            stream.Write(data, 0, data.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Persists the whole transaction at once; the recovery choices in Run and Main depend on the
    /// saved phase.
    /// </summary>
    private static void Phase(string name)
    {
        tx.phase = name;
        Save(txPath, tx);
    }

    private static string Hex(byte[] data)
    {
        // Example: bytes 0xAB, 0x01 become "AB-01" and then "ab01".
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    private static string Hash(string file)
    {
        // SHA-512 of the file contents as 128 lowercase hex characters, read from a stream instead
        // of loaded into memory at once.
        using (SHA512 hash = SHA512.Create())
        using (FileStream stream = File.OpenRead(file)) return Hex(hash.ComputeHash(stream));
    }

    private static void Check(bool ok, string text)
    {
        if (!ok) throw new InvalidDataException(text);
    }

    private static bool Equal(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static void CheckLinks(string path)
    {
        // Walks from the full path up to the drive root and rejects any existing component that is
        // a reparse point such as a symbolic link or junction; components not created yet are
        // skipped, and a null parent at the root ends the loop.
        for (string item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item))
        {
            try { Check((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0, "更新路径含链接"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Maps a '/'-separated relative path to a full path under root, and throws on anything unsafe.
    /// </summary>
    private static string Child(string root, string relative)
    {
        // Each segment must be non-empty, must not be . or .., must not end in a dot or space,
        // must have no invalid file-name characters and must not be a device name; "con.txt" is
        // rejected but "console" passes, since the name must be followed by a dot or the end.
        Check(!string.IsNullOrEmpty(relative) && relative.Split('/').All(s => s.Length > 0 && s != "." && s != ".." &&
            !s.EndsWith(".") && !s.EndsWith(" ") && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !Regex.IsMatch(s,
            "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)), "清单路径无效");
        string child = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Prefix check against root plus one backslash: for root C:\App, C:\App\x passes while
        // C:\AppData\x is refused.
        Check(child.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase), "更新路径越界");
        CheckLinks(child);
        return child;
    }

    private static void MakeParent(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
    }

    /// <summary>
    /// Deletes a file or directory tree bottom-up, checking links at every entry first, so a
    /// reparse point anywhere stops the deletion with an exception instead of being followed; a
    /// missing path is ignored.
    /// </summary>
    private static void DeleteOwned(string path)
    {
        CheckLinks(path);
        if (Directory.Exists(path))
        {
            foreach (string child in Directory.GetFileSystemEntries(path)) DeleteOwned(child);
            Directory.Delete(path);
        }
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Reads a signed envelope from the work directory, checks the signature with the embedded key,
    /// and only then parses the signed bytes.
    /// </summary>
    private static UpdateRelease VerifiedRelease(string path, string version)
    {
        UpdateEnvelope envelope = Read<UpdateEnvelope>(Child(work, path));
        byte[] payload = Convert.FromBase64String(envelope.payload);
        using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider())
        {
            // Keeps the imported public key out of the persistent key container store.
            verifier.PersistKeyInCsp = false;
            verifier.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(ReleaseKey.Modulus),
                Exponent = Convert.FromBase64String(ReleaseKey.Exponent)
            });
            // VerifyData with a hash OID checks a PKCS#1 v1.5 signature over the SHA-256 of the
            // payload bytes.
            Check(verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"),
                Convert.FromBase64String(envelope.signature)), "发布签名无效");
        }
        // Parsing the verified bytes themselves ties every field checked below to the signature.
        UpdateRelease release = Json.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(payload));
        // The version must equal the caller's expected one, so a validly signed envelope for a
        // different version cannot be substituted.
        Check(release.product == Product && release.target == "production" && release.version == version &&
            !release.withdrawn, "升级目标不匹配");
        return release;
    }

    private static UpdateIndex VerifiedIndex(UpdateRelease release)
    {
        // The staged portable index is trusted only through the SHA-512 recorded in the signed
        // release.
        string indexPath = Child(work, "pending/portable.json");
        Check(Hash(indexPath) == release.index.hash, "便携文件清单校验失败");
        UpdateIndex index = Read<UpdateIndex>(indexPath);
        // These path comparisons are exact and case-sensitive; the index must list both the entry
        // executable and the inventory file.
        Check(index.version == tx.version && index.files != null &&
            index.files.Any(f => f.path == Entry) && index.files.Any(f => f.path == Inventory),
            "便携清单不完整");
        return index;
    }

    /// <summary>
    /// Works out the file changes for a portable install and saves them to pending/changes.json
    /// before applying them. Each replaced or removed file is kept under rollback, so Rollback can
    /// undo a partial run.
    /// </summary>
    private static void ApplyPortable(UpdateRelease release)
    {
        UpdateIndex index = VerifiedIndex(release);
        string previousIndexPath = Child(work, "pending/previous-index.json");
        IEnumerable<string> previousFiles;
        // A staged previous index is accepted only through a second signed release for
        // tx.previousVersion; without one, the inventory in the current install lists the owned
        // paths.
        if (File.Exists(previousIndexPath))
        {
            UpdateRelease previousRelease = VerifiedRelease("pending/previous-release.json", tx.previousVersion);
            Check(Hash(previousIndexPath) == previousRelease.index.hash, "上一版本的文件归属验证失败");
            previousFiles = Read<UpdateIndex>(previousIndexPath).files.Select(item => item.path);
        }
        else
        {
            previousFiles = Read<UpdateOwned>(Child(install, Inventory)).files;
        }
        // Case-insensitive like Windows paths; Remove reports whether a new path was owned before,
        // and leaves behind only the paths the new version drops.
        HashSet<string> previous = new HashSet<string>(previousFiles, StringComparer.OrdinalIgnoreCase);
        List<UpdateChange> changes = new List<UpdateChange>();
        foreach (UpdateItem item in index.files)
        {
            string target = Child(install, item.path);
            bool existed = File.Exists(target);
            bool owned = previous.Remove(item.path);
            // An existing file that the previous version did not own is treated as the user's, and
            // it blocks the update instead of being overwritten.
            Check(owned || !existed, "新文件与未登记的用户文件重名：" + item.path);
            // Unchanged files are skipped, and size is compared before hashing. Example: an
            // existing 10-byte file listed with size 12 is staged without being hashed.
            if (!existed || new FileInfo(target).Length != item.size || Hash(target) != item.hash)
            {
                string source = Child(work, "pending/files/" + item.path);
                // Every staged source is verified before any install file is touched.
                Check(File.Exists(source) && Hash(source) == item.hash, "待安装文件损坏：" + item.path);
                changes.Add(new UpdateChange { path = item.path, hash = item.hash, existed = existed });
            }
        }
        // Owned files missing from the new index become removals, with a null hash, if they are
        // still present.
        foreach (string old in previous)
        {
            if (File.Exists(Child(install, old))) changes.Add(new UpdateChange { path = old, existed = true });
        }
        // Saving the list before the applying phase means Rollback can always read it once that
        // phase is on disk.
        Save(Child(work, "pending/changes.json"), changes);
        Phase("applying");
        foreach (UpdateChange change in changes)
        {
            string target = Child(install, change.path);
            string restore = Child(work, "rollback/" + change.path);
            MakeParent(restore);
            MakeParent(target);
            // Removal: the old file moves into rollback.
            if (change.hash == null) File.Move(target, restore);
            else
            {
                string source = Child(work, "pending/files/" + change.path);
                // File.Replace puts the staged file in place and moves the old one to restore. A
                // new file is simply moved and has no backup, which Rollback reads as "delete if
                // unchanged".
                if (change.existed) File.Replace(source, target, restore, true);
                else File.Move(source, target);
            }
        }
    }

    /// <summary>
    /// Undoes the saved changes in reverse order. A partly applied list is handled because each
    /// step looks at what is actually on disk.
    /// </summary>
    private static void Rollback()
    {
        Phase("restoring");
        UpdateChange[] changes = Read<UpdateChange[]>(Child(work, "pending/changes.json"));
        foreach (UpdateChange change in changes.Reverse())
        {
            string target = Child(install, change.path);
            string saved = Child(work, "rollback/" + change.path);
            // A backup means an existing or removed file was changed, so the saved version goes
            // back.
            if (File.Exists(saved))
            {
                MakeParent(target);
                if (File.Exists(target)) File.Replace(saved, target, null, true);
                else File.Move(saved, target);
            }
            else if (!change.existed && File.Exists(target))
            {
                // A newly added file is deleted only if it still has its installed hash; otherwise
                // the exception stops the restore, and the phase stays at restoring.
                Check(Hash(target) == change.hash, "恢复时新文件被另一个程序改写：" + change.path);
                File.Delete(target);
            }
        }
        Phase("rolledBack");
    }

    private static string PreviousInstaller()
    {
        // Returns the cached installer.exe or the staged pending/previous.exe, whichever matches
        // tx.previousHash first, and throws when neither does.
        foreach (string name in new[] { "installer.exe", "pending/previous.exe" })
        {
            string file = Child(work, name);
            if (File.Exists(file) && Hash(file) == tx.previousHash) return file;
        }
        throw new InvalidDataException("未找到已校验的上一版本安装包");
    }

    private static void RunSetup(string setup)
    {
        string scratch = Child(work, "scratch");
        Directory.CreateDirectory(scratch);
        // Any scope other than "all", null included, selects a per-user install.
        string mode = tx.scope == "all" ? "/allusers" : "/currentuser";
        ProcessStartInfo info = new ProcessStartInfo(
            setup, "/S --updated " + mode + " /D=" + install)
        {
            UseShellExecute = true,
            WorkingDirectory = work
        };
        // TEMP and TMP are changed in this process so the started installer inherits scratch. They
        // are restored in finally, even if the start or the exit-code check fails.
        string inheritedTemp = Environment.GetEnvironmentVariable("TEMP");
        string inheritedTmp = Environment.GetEnvironmentVariable("TMP");
        try
        {
            Environment.SetEnvironmentVariable("TEMP", scratch);
            Environment.SetEnvironmentVariable("TMP", scratch);
            using (Process process = Process.Start(info))
            {
                // The id is saved before waiting so that a recover run after a crash can wait for
                // the same installer.
                tx.setupPid = process.Id;
                Save(txPath, tx);
                process.WaitForExit();
                tx.setupPid = 0;
                Save(txPath, tx);
                Check(process.ExitCode == 0, "安装器退出码 " + process.ExitCode);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("TEMP", inheritedTemp);
            Environment.SetEnvironmentVariable("TMP", inheritedTmp);
        }
    }

    private static void WaitExistingSetup()
    {
        // With no recorded installer there is nothing to wait for; otherwise the id is cleared
        // afterwards in every case, including when the process is gone or its module cannot be
        // read.
        if (tx.setupPid <= 0) return;
        try
        {
            using (Process process = Process.GetProcessById(tx.setupPid))
            {
                // Waits only if that PID still runs one of our installer paths. A reused PID
                // belonging to another program, or one whose module may not be read, is ignored.
                string name = process.MainModule.FileName;
                if (new[] { "pending/setup.exe", "pending/previous.exe", "installer.exe" }
                    .Any(n => Equal(name, Child(work, n)))) process.WaitForExit();
            }
        }
        catch (ArgumentException) { }
        catch (System.ComponentModel.Win32Exception) { }
        tx.setupPid = 0;
        Save(txPath, tx);
    }

    private static void ApplyInstaller(UpdateRelease release)
    {
        string setup = Child(work, "pending/setup.exe");
        // Staged setup size and SHA-512 must match the signed release.
        Check(new FileInfo(setup).Length == release.installer.size && Hash(setup) == release.installer.hash,
            "安装包校验失败");
        // Called only to prove that a verified previous installer exists before installing is
        // saved, so a failed install has something to reinstall.
        PreviousInstaller();
        Phase("installing");
        RunSetup(setup);
    }

    private static Process Launch()
    {
        string extra = "";
        if (!string.IsNullOrEmpty(tx.userData))
        {
            // A quote would break the quoted argument. The trailing backslash is trimmed because a
            // backslash before a closing quote escapes it in Windows argument parsing.
            Check(Path.IsPathRooted(tx.userData) && !tx.userData.Contains("\""), "用户配置目录无效");
            extra = "--user-data-dir=\"" + tx.userData.TrimEnd('\\') + "\"";
        }
        ProcessStartInfo info = new ProcessStartInfo(Child(install, Entry), extra)
        { UseShellExecute = true, WorkingDirectory = install };
        // Set in this process's environment so the started application inherits it; it is not
        // reset afterwards.
        if (!string.IsNullOrEmpty(tx.dataDirectory))
            Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", Path.GetFullPath(tx.dataDirectory));
        return Process.Start(info);
    }

    private static bool Healthy()
    {
        // False when healthy.json is absent; an acknowledgement from another transaction or
        // version does not count.
        string file = Child(work, "healthy.json");
        if (!File.Exists(file)) return false;
        UpdateAck ack = Read<UpdateAck>(file);
        return ack.id == tx.id && ack.version == tx.version;
    }

    private static void RegisterRecovery(bool enable)
    {
        // Adds or removes a per-user RunOnce value named after the work directory. The value runs
        // runner.exe in recover mode with parent id 0, so an interrupted update resumes at the
        // next sign-in; deleting a missing value does not throw.
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(
            "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce"))
        {
            string name = "TgArchiveUpdate-" + Path.GetFileName(work);
            if (enable) run.SetValue(name, "\"" + Child(work, "runner.exe") + "\" recover \"" + work + "\" 0");
            else run.DeleteValue(name, false);
        }
    }

    private static void ClearTransaction()
    {
        // transaction.json is deleted last, so an interrupted cleanup still leaves a transaction
        // that a later run can finish.
        foreach (string child in new[] { "rollback", "scratch", "pending", "healthy.json" })
            DeleteOwned(Child(work, child));
        RegisterRecovery(false);
        File.Delete(txPath);
    }

    private static void FinishCache()
    {
        // Only for installed copies: the verified setup becomes installer.exe, which
        // PreviousInstaller uses next time, and the new block map becomes current.blockmap.
        if (owner.kind != "installed") return;
        string pendingSetup = Child(work, "pending/setup.exe");
        string cachedSetup = Child(work, "installer.exe");
        if (File.Exists(pendingSetup))
        {
            if (File.Exists(cachedSetup)) File.Replace(pendingSetup, cachedSetup, null, true);
            else File.Move(pendingSetup, cachedSetup);
        }
        string pendingMap = Child(work, "pending/new.blockmap");
        string currentMap = Child(work, "current.blockmap");
        if (File.Exists(pendingMap))
        {
            if (File.Exists(currentMap)) File.Replace(pendingMap, currentMap, null, true);
            else File.Move(pendingMap, currentMap);
        }
        // The cache name must end in -updater before it builds a path under LOCALAPPDATA, and
        // Child still keeps it inside that folder.
        Check(tx.cacheName != null && tx.cacheName.EndsWith("-updater", StringComparison.Ordinal),
            "安装缓存名称无效");
        string staleSetup = Child(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
            tx.cacheName + "/installer.exe");
        // The installer in that cache is deleted only when its bytes match the one just cached.
        if (File.Exists(staleSetup) && File.Exists(cachedSetup) && Hash(staleSetup) == Hash(cachedSetup))
            File.Delete(staleSetup);
    }

    private static void FinalizeTransaction()
    {
        // committed is saved first, so if caching or cleanup fails, the next Run takes the
        // committed branch and repeats them.
        Phase("committed");
        FinishCache();
        ClearTransaction();
    }

    private static void RestoreAndLaunch()
    {
        // Installed copies rerun the verified previous installer, and portable copies undo their
        // file changes; then the transaction is cleared and the old version is started.
        if (owner.kind == "installed")
        {
            Phase("restoring");
            RunSetup(PreviousInstaller());
            Phase("rolledBack");
        }
        else Rollback();
        ClearTransaction();
        Launch();
    }

    private static void WaitParent(int pid)
    {
        // The parent must be this install's entry executable and must exit within 65 seconds or
        // this throws; a parent already gone (ArgumentException) is accepted.
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                Check(Equal(process.MainModule.FileName, Child(install, Entry)), "父进程与安装目录不符");
                Check(process.WaitForExit(65000), "桌面尚未退出");
            }
        }
        catch (ArgumentException) { }
    }

    private static void Run(bool recover, int parent)
    {
        // A parent id of 0, as passed by the RunOnce entry, skips the parent wait.
        tx.workerPid = Process.GetCurrentProcess().Id;
        Save(txPath, tx);
        // Recovery is registered before any file changes, so a crash from here on resumes after
        // sign-in.
        RegisterRecovery(true);
        if (parent > 0) WaitParent(parent);
        if (recover) WaitExistingSetup();
        // A health acknowledgement that arrived while no worker was watching still commits the
        // update.
        if (tx.phase == "committed" || (tx.phase == "waiting" && Healthy()))
        {
            FinalizeTransaction();
            // Only a recover run starts the application here.
            if (recover) Launch();
            return;
        }
        if (tx.phase == "rolledBack")
        {
            ClearTransaction();
            Launch();
            return;
        }
        // A recover run that finds a half-finished phase returns to the previous version instead
        // of continuing.
        if (recover && (tx.phase == "applying" || tx.phase == "installing" ||
            tx.phase == "restoring" || tx.phase == "waiting")) { RestoreAndLaunch(); return; }
        // Every other case performs the update from the signed envelope.
        UpdateRelease release = VerifiedRelease("pending/envelope.json", tx.version);
        if (owner.kind == "installed") ApplyInstaller(release);
        else ApplyPortable(release);
        Phase("waiting");
        using (Process child = Launch())
        {
            // Polls up to 1800 times with 100 ms sleeps, about 180 seconds, and stops as soon as
            // the new version acknowledges health.
            for (int i = 0; i < 1800; i++)
            {
                if (Healthy()) { FinalizeTransaction(); return; }
                if (child.HasExited) break;
                Thread.Sleep(100);
            }
            // Still running but unacknowledged: the error is recorded, and the transaction stays
            // in waiting, with its RunOnce entry, for a recover run to commit or reverse.
            if (!child.HasExited)
            {
                tx.error = "新版尚未完成启动检查";
                Save(txPath, tx);
                return;
            }
        }
        // The new version exited without acknowledging health, so the previous one is restored.
        RestoreAndLaunch();
    }

    private static int Main(string[] args)
    {
        try
        {
            // Exit codes: 2 for bad arguments, 1 for any failure, 0 on success.
            if (args.Length != 3 || (args[0] != "apply" && args[0] != "recover")) return 2;
            work = Path.GetFullPath(args[1]);
            CheckLinks(work);
            owner = Read<UpdateOwner>(Child(work, "owner.json"));
            // Trailing backslashes are dropped so that the hash and Child's prefix check see one
            // form of the path.
            install = Path.GetFullPath(owner.install).TrimEnd('\\');
            CheckLinks(install);
            Check(owner.product == Product && owner.target == "production" &&
                (owner.kind == "portable" || owner.kind == "installed"), "产品归属无效");
            // The expected work directory uses the first 24 hex characters of SHA-256 over the
            // lowercased install path, '|' and the target; comparing against it keeps a run from
            // acting on another install's transaction.
            string installHash;
            using (SHA256 sha = SHA256.Create())
                installHash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(install.ToLowerInvariant() + "|" + owner.target))).Substring(0, 24);
            string expectedWork = owner.kind == "portable"
                ? Path.Combine(Path.GetDirectoryName(install), ".tg-archive-update-" + installHash)
                : Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                    "TelviTor", "TgArchiveUpdates", installHash);
            Check(Equal(work, expectedWork), "更新事务目录归属无效");
            // FileShare.None makes the lock exclusive: a second worker for the same directory
            // cannot open it and exits with 1.
            using (FileStream gate = new FileStream(Child(work, "worker.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
            {
                txPath = Child(work, "transaction.json");
                tx = Read<UpdateTx>(txPath);
                // A failed int.Parse of the parent id is thrown inside this try and handled like
                // any other error.
                try { Run(args[0] == "recover", int.Parse(args[2])); }
                catch (Exception error)
                {
                    tx.error = error.Message;
                    // After files may have changed, the previous version is restored; while still
                    // prepared, the transaction is only discarded; other phases just keep the
                    // error. Rethrowing makes the exit code 1.
                    if (tx.phase == "applying" || tx.phase == "installing" || tx.phase == "waiting")
                        RestoreAndLaunch();
                    else if (tx.phase == "prepared")
                    {
                        Phase("rolledBack");
                        ClearTransaction();
                        Launch();
                    }
                    else Save(txPath, tx);
                    throw;
                }
            }
            return 0;
        }
        catch (Exception error)
        {
            // The log is written only once a transaction has been loaded, and a failure to write
            // it is ignored.
            if (work != null && tx != null)
            {
                try { File.WriteAllText(Child(work, "worker.log"), error.Message); } catch { }
            }
            return 1;
        }
    }
}
