/*
 * Mirrors a local directory onto an FTP server from the command line. Main parses options into
 * static fields, logs in, switches to binary mode and optionally to a remote start directory, then
 * hands the absolute local path to SyncDir. SyncDir uploads stale or missing files through
 * SyncFile, can remove remote entries absent locally through RecursiveDeleteDirectory, and can
 * recurse into subdirectories. Every step shares the single FTP connection and its current remote
 * directory, which must always correspond to the local directory being processed; EnterRemoteDir
 * and LeaveRemoteDir keep that pairing. Static counters collect totals for the closing summary.
 */
using com.enterprisedt.net.ftp;
using System;
using System.Collections.Specialized;
using System.IO;

namespace Bellavio.FtpSync
{
  public class App
  {
    /// <summary>
    /// Single shared connection; its remote working directory is implicit state that every method
    /// relies on and restores after stepping into a subdirectory.
    /// </summary>
    private static FTPClient ftp = null;

    // Options set from command line
    private static bool debug = false;
    private static string ftpServer = null;
    private static string localDir = null;
    private static string remoteDir = null;
    /// <summary>
    /// Login defaults used when -u or -p is not given.
    /// </summary>
    private static string username = "ftp";
    private static string password = "anonymous";
    private static bool recursive = false;
    private static bool deleteRemote = false;

    // Statistics
    private static int filesPut = 0;
    /// <summary>
    /// Incremented from both SyncDir and RecursiveDeleteDirectory, so nested deletions are included
    /// in the totals.
    /// </summary>
    private static int filesDeleted = 0;
    private static int dirsDeleted = 0;
    private static int dirsCreated = 0;

    // Ignore lists
    private static StringCollection ignoreFiles = new StringCollection();
    /// <summary>
    /// Entries are exact names or "*suffix" patterns, matched by ShouldIgnore against bare file or
    /// directory names, not paths.
    /// </summary>
    private static StringCollection ignoreDirs = new StringCollection();

    public static void Main (string[] args)
    {
      System.Console.WriteLine(
        "ftpsync (c) 2003 Jane Sample jane.sample@mail.example");
      System.Console.WriteLine();

      // Options taking a value advance i with ++i so the value is consumed and not parsed as an
      // option itself.
      for (int i = 0; i < args.Length; i++)
      {
        if (args[i] == "-s")
        { 
          ftpServer = args[++i];
        }
        else if (args[i] == "-ld")
        {
          localDir = args[++i];
        }
        else if (args[i] == "-rd")
        {
          remoteDir = args[++i];
        }
        else if (args[i] == "-u")
        {
          username = args[++i];
        }
        else if (args[i] == "-p")
        {
          password = args[++i];
        }
        else if (args[i] == "-r")
        {
          recursive = true;
        }
        else if (args[i] == "-debug")
        {
          debug = true;
        }
        else if (args[i] == "-dr")
        {
          deleteRemote = true;
        }
        else if (args[i] == "-id")
        {
          // A comma-separated value such as "bin,obj" adds two separate entries; repeated -id or
          // -if options accumulate.
          ignoreDirs.AddRange(args[++i].Split(','));
        }
        else if (args[i] == "-if")
        {
          ignoreFiles.AddRange(args[++i].Split(','));
        }
        else
        {
          PrintUsage("Unknown option " + args[i]);
          // Returns before any connection is opened, so an unknown option never touches the
          // server.
          return;
        }
      }

      if (ftpServer == null)
      {
        PrintUsage("You must specify a server");
      }
      else
      {
        DebugSpew("Opening connection to {0}", ftpServer);
        ftp = new FTPClient(ftpServer);

        DebugSpew("Logging in user {0}", username);
        ftp.Login(username, password);
			
        DebugSpew("Setting default transfer mode to binary");
        // Set once before any Put so every upload is byte-for-byte.
        ftp.TransferType = FTPTransferType.BINARY;

        if (remoteDir != null)
        {
          DebugSpew("Changing remote directory to {0}", remoteDir);
          ftp.Chdir(remoteDir);
        }

        if (localDir == null)
        {
          localDir = Directory.GetCurrentDirectory();
        }

        // An absolute path is passed so the recursive calls and Path.Combine in SyncFile build
        // full local paths.
        SyncDir(Path.GetFullPath(localDir));

        DebugSpew("Closing connection to server");
        ftp.Quit();

        Console.WriteLine();
        Console.WriteLine("{0} files put to remote server", filesPut);			
        Console.WriteLine("{0} directories created on remote server", dirsCreated);			
        // Deletion counters are reported only when -dr is set, since they stay at zero otherwise.
        if (deleteRemote)
        {
          Console.WriteLine("{0} files deleted from remote server", filesDeleted);			
          Console.WriteLine("{0} directories deleted from remote server", dirsDeleted);					
        }
      }
    }

    /// <summary>
    /// Expects the remote working directory to already match localDir. The order is uploads, then
    /// remote deletions, then recursion into subdirectories.
    /// </summary>
    public static void SyncDir(string localDir)
    {
      DebugSpew("Entering local directory {0} for synchronization", localDir);
      DebugSpew("Current remote directory is {0}", ftp.Pwd());

      string[] remoteFiles;
      string[] localFiles = Directory.GetFiles(localDir);      
      string[] localDirs = Directory.GetDirectories(localDir);      
      
      // Build a list of files that are not ignored
      StringCollection files = new StringCollection();
      foreach (string file in localFiles) 
      {
        string fileName = Path.GetFileName(file);
        // Ignored files are left out of the list, so with -dr a remote copy of an ignored file is
        // treated as locally absent and removed.
        if (!ShouldIgnore(ignoreFiles, fileName)) 
        {
          files.Add(fileName);
        }
      }

      // Build a list of directories that are not ignored
      StringCollection dirPaths = new StringCollection();
      StringCollection dirNames = new StringCollection();
      foreach (string dir in localDirs)
      {
        string dirPath = Path.GetFullPath(dir);
        string dirName = Path.GetFileName(dirPath);
        if (!ShouldIgnore(ignoreDirs, dirName)) 
        {
          dirPaths.Add(dirPath);
          dirNames.Add(dirName);
        }
      }

      // Sync the non-ignored files
      foreach (string file in files)
      {
        SyncFile(localDir, file);
      }

      // Remove the files and directories that have been deleted locally
      if (deleteRemote)
      {
        DebugSpew("Checking for files to remove from remote system");
        // Dir returns bare names in the current remote directory, which are compared against the
        // filtered local file and directory names.
        remoteFiles = ftp.Dir();

        foreach (string remoteFile in remoteFiles)
        {
          // A remote name is kept only if it matches a non-ignored local file or directory name.
          if (!files.Contains(remoteFile) && !dirNames.Contains(remoteFile))
          {
            DebugSpew("Remote file system contains file {0}, local does not. Deleting from remote.", remoteFile);
            try 
            {
              // Delete works on files; an FTPException is taken to mean the entry is a directory
              // and falls through to recursive removal.
              ftp.Delete(remoteFile);
              filesDeleted++;
            }
            catch (FTPException)
            {
              // If it wasn't a file, it was a directory (we hope)
              RecursiveDeleteDirectory(remoteFile);
            }
          }
        }
      }

      // Sync the directory if applicable
      if (recursive)
      {
        foreach (string dirPath in dirPaths)
        {
          // Enter and leave bracket the recursive call so the remote directory returns to this
          // level before the next sibling is processed.
          EnterRemoteDir(Path.GetFileName(dirPath));
          SyncDir(dirPath);
          LeaveRemoteDir(Path.GetFileName(dirPath));
        }
      }
    }

    /// <summary>
    /// Returns true on the first matching entry. A leading "*" turns the rest into a suffix test:
    /// "*.doc" becomes ".doc", so "notes.doc" matches; a bare "*" leaves an empty suffix and
    /// matches every name. Other entries need exact equality.
    /// </summary>
    public static bool ShouldIgnore(StringCollection ignoreList, string file)
    {
      bool found = false;
      foreach (string ignore in ignoreList)
      {
        if (ignore.StartsWith("*"))
        {
          string toMatch = ignore.Substring(1);
          found = file.EndsWith(toMatch);
        }
        else
        {
          found = ignore == file;
        }
        if (found) return true;
      }

      return false;
    }

    /// <summary>
    /// Returns false if the directory cannot be entered, an entry cannot be removed, or Rmdir
    /// fails; on true the directory and all its contents are gone and counted.
    /// </summary>
    public static bool RecursiveDeleteDirectory(string dir)
    {
      // Step 1: Enter the directory
      try 
      {
        ftp.Chdir(dir);
      }
      catch (FTPException)
      {
        DebugSpew("Unable to enter directory {0}. Aborting recursive delete.", dir);
        return false;
      }

      // Step 2: Iterate over all files in the directory, deleting them. For any that fails, 
      // recursively delete them, remembering to change into that diretory first.
      try 
      {
        DebugSpew("Entered directory {0} during recursive delete", dir);
        string[] entries = ftp.Dir();

        foreach (string entry in entries)
        {
          // Each entry is first tried as a file; only a failed delete leads to a recursive attempt
          // as a directory.
          bool deleted = false;

          // First try to delete it
          try 
          {
            DebugSpew("Attempting to delete {0} during recursive delete", entry);
            ftp.Delete(entry);
            // If we don't get an exception, the delete was successful
            filesDeleted++;
            deleted = true;
          }
          catch (FTPException)
          {
          }

          // If the delete failed...
          if (!deleted)
          {
            DebugSpew("Delete of {0} failed. Might be directory. Attempting recursive delete.", entry);
            // ...it was probably a directory. Try removing it recursively.
            deleted = RecursiveDeleteDirectory(entry);
          }

          // If we still didn't delete it, we've failed. 
          if (!deleted)
          {
            DebugSpew("Recursive delete of {0} failed. Giving up", entry);
            // Returning inside the try still runs the finally block, so the working directory is
            // restored before the caller continues.
            return false;
          }
        }
      }
      finally 
      {
        // Make sure we go back to the original directory no matter what
        DebugSpew("Leaving directory {0} during recursive delete.", dir);
        // Runs on success, on early return and on exceptions, leaving the caller in the parent
        // directory it started from.
        ftp.Chdir("..");
      }

      // Now, the directory actually is empty.
      try 
      {
        DebugSpew("Attempting delete of directory {0} during recursive delete", dir);
        // Called from the parent directory after the finally block has moved back up.
        ftp.Rmdir(dir);
      }
      catch (FTPException)
      {
        // If this fails, abort.
        DebugSpew("Delete of directory {0} during recursive delete failed", dir);
        return false;
      }
			
      // The deed is done
      DebugSpew("Delete of directory {0} during recursive delete worked", dir);
      dirsDeleted++;
      return true;
    }

    /// <summary>
    /// Any FTPException from Chdir is treated as a missing directory, which is then created and
    /// entered; a failing Mkdir propagates to the caller.
    /// </summary>
    public static void EnterRemoteDir(string dir)
    {
      bool exists = false;
      try 
      {
        ftp.Chdir(dir);
        exists = true;
      }
      catch (FTPException)
      {
        // OK, it just doesn't exist.
      }

      if (exists)
      {
        DebugSpew("Entering remote directory {0}", dir);
      }
      else 
      {
        DebugSpew("Remote directory {0} did not exist. Creating.", dir);
        ftp.Mkdir(dir);
        dirsCreated++;
        ftp.Chdir(dir);
      }
    }

    public static void LeaveRemoteDir(string dir)
    {
      DebugSpew("Leaving remote directory {0}", dir);
      // Relies on EnterRemoteDir having descended exactly one level.
      ftp.Chdir("..");
    }

    /// <summary>
    /// Uploads when the remote time cannot be read or is older than the local write time, both
    /// compared in UTC; for example local 10:05 and remote 10:00 leads to a Put, while remote 10:05
    /// or later does not.
    /// </summary>
    public static void SyncFile(string localDir, string file)
    {
      DebugSpew("Checking file {0} for synchronization", file);

      string localPath = Path.Combine(localDir, file);

      // Placeholder that is replaced only when ModTime succeeds; it is read only after a
      // successful ModTime.
      DateTime remoteTime = DateTime.UtcNow;
      DateTime localTime = File.GetLastWriteTimeUtc(localPath);

      bool timeRead = false;
      try
      {  
        // Any exception here, not only FTPException, is treated as the file being absent remotely.
        remoteTime = ftp.ModTime(file);
        timeRead = true;
      }
      catch (Exception)
      {
        DebugSpew("Failed to read file time from file {0} on remote machine. {1} {2}", 
          file, 
          ftp.LastValidReply.ReplyCode,
          ftp.LastValidReply.ReplyText
          );
      }
	
      bool needsUpdate = false;
      if (timeRead)
      {
        DebugSpew("Local file last modified (UTC) {0}", localTime);
        DebugSpew("Remote file last modified (UTC) {0}", remoteTime);
        if (remoteTime < localTime)
        {
          DebugSpew("Remote file is out of date");
          needsUpdate = true;				
        } 
        else 
        {
          DebugSpew("Remote file is up to date");
        }
      }
      else 
      {
        DebugSpew("Remote file does not exist");
        needsUpdate = true;
      }

      if (needsUpdate)
      {
        DebugSpew("Copying file to remote server.");
        // Remote name equals the local file name inside the current remote directory.
        ftp.Put(localPath, file);
        filesPut++;
      }
    }

    #region Helper methods

    /// <summary>
    /// Formats only when debug is on, so the arguments are ignored otherwise.
    /// </summary>
    public static void DebugSpew(string format, params object[] args)
    {
      if (debug)
      {
        Console.WriteLine(string.Format(format, args));
      }
    }

    public static void PrintUsage(string message)
    {
      // A null or empty message prints only the usage text.
      if (message != null && message != string.Empty)
      {
        Console.WriteLine(message);
      }

      Console.WriteLine(
        @"Usage: 

 ftpsync <options>
       
 Options may be specified in any order:
 -s  <addr> specifies the remote FTP server to connect to. Mandatory.
 -ld <dir>  specifies the local directory to synchronize. Defaults to current
            directory.
 -rd <dir>  specifies the remote directory for synchronization. Defaults to 
            default server directory.
 -u  <user> specifies the username to use for login. Defaults to 'ftp'
 -p  <pswd> specifies the password to use for login. Defaults to 
            'anonymous@unspecified.example'
 -r         specifies that syncrhonization should recurse directories. True if 
            present, false otherwise.
 -dr        specifies that files should be deleted from remote system if not
            on local system. True if present, false otherwise
 -debug     specifies debug mode. Prints lots of messages. True if present, 
            false otherwise.
 -id <list> list of directories (see below) that will be ignored (considered
            not present in the local file system) during synchronization.
 -if <list> list of files that (see below) will be ignored (considered not
            preseent in the local file system) during synchronization

 Data Types:
 <addr>     DNS or IP address (e.g. ftp.server.example or 127.0.0.1)
 <dir>      Absolute or relative directory (e.g. C:\temp or bin)
 <list>     comma-separated list of files or directories. May include leading
            wildcard (e.g. *.csproj or foo,*.doc)
");
    }
    #endregion
  }
}
