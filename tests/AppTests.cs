/*
 * Runs the built ftpsync program end to end against a real FTP server and checks both its printed
 * summary and the files that land in the server's folder. FtpServer is a class fixture, so one
 * server and one temporary root serve every test in AppTests and are removed after them. Each test
 * therefore works in a remote folder of its own name, with its local copy under ROOT/local. Run
 * starts the program in a separate process and returns what it prints, and Local prepares the
 * folders first. The last test calls App.ShouldIgnore directly, without the server.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Bellavio.FtpSync;
using Xunit;

namespace Bellavio.FtpSync.Tests
{
  // Starts one real FTP server (Debian's pyftpdlib) on 127.0.0.1 port 21 over a temporary root.
  public class FtpServer : IDisposable
  {
    /// <summary>
    /// Made once per fixture; Dispose deletes it along with everything under it, including the
    /// local folders the tests create.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("ftproot").FullName;
    private readonly Process server;

    public FtpServer()
    {
      // -w allows writes, -d sets the served root, and -u with -P give the one account the server
      // accepts.
      server = Process.Start("/usr/bin/python3",
        new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "21", "-w", "-d", Root, "-u", "ftp", "-P", "anonymous" });
      // Polls until the port takes a connection: up to 100 failed tries, 100 ms apart, about ten
      // seconds in all. On the 101st failure the filter is false and the SocketException escapes
      // the constructor.
      for (int i = 0; ; i++)
      {
        try
        {
          using (new TcpClient("127.0.0.1", 21)) return;
        }
        catch (SocketException) when (i < 100)
        {
          Thread.Sleep(100);
        }
      }
    }

    public void Dispose()
    {
      // The server is stopped and waited for first, so the root is deleted only once its process
      // is gone.
      server.Kill();
      server.WaitForExit();
      Directory.Delete(Root, true);
    }
  }

  public class AppTests : IClassFixture<FtpServer>
  {
    private readonly string root;

    public AppTests(FtpServer server)
    {
      root = server.Root;
    }

    // Runs the built program as a user would, in a process of its own, and returns what it prints.
    private static string Run(params string[] args)
    {
      // Only standard output is redirected, and it is read to its end before waiting, so a full
      // pipe cannot stall the child.
      ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ftpsync.dll"));
      foreach (string arg in args) info.ArgumentList.Add(arg);
      using Process process = Process.Start(info);
      string output = process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return output;
    }

    // Makes a remote folder and a local one (under ROOT/local) of the same name, with the given local files an hour back.
    private string Local(string name, params string[] files)
    {
      Directory.CreateDirectory(Path.Combine(root, name));
      string local = Path.Combine(root, "local", name);
      foreach (string file in files)
      {
        string path = Path.Combine(local, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, file);
        // An hour in the past, so a freshly uploaded remote copy is newer and a second run leaves
        // it alone.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
      }
      return local;
    }

    [Fact]
    public void PutsNewAndChangedFilesOnly()
    {
      string local = Local("sync", "a.txt", "b.txt");
      Assert.Contains("2 files put to remote server", Run("-s", "127.0.0.1", "-ld", local, "-rd", "sync"));
      Assert.Equal("b.txt", File.ReadAllText(Path.Combine(root, "sync", "b.txt")));
      Assert.Contains("0 files put to remote server", Run("-s", "127.0.0.1", "-ld", local, "-rd", "sync"));

      File.WriteAllText(Path.Combine(local, "a.txt"), "changed");
      // An hour ahead, the local file is newer than the remote one, so only a.txt is put again: 1
      // file.
      File.SetLastWriteTimeUtc(Path.Combine(local, "a.txt"), DateTime.UtcNow.AddHours(1));
      Assert.Contains("1 files put to remote server", Run("-s", "127.0.0.1", "-ld", local, "-rd", "sync"));
      Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "sync", "a.txt")));
    }

    [Fact]
    public void RecursesIntoFoldersOnlyWithR()
    {
      string local = Local("rec", "top.txt", "d1/one.txt", "d1/d2/two.txt");
      // Without -r only top.txt goes up and no d1 is made.
      Assert.Contains("0 directories created", Run("-s", "127.0.0.1", "-ld", local, "-rd", "rec"));
      Assert.False(Directory.Exists(Path.Combine(root, "rec", "d1")));

      string output = Run("-s", "127.0.0.1", "-ld", local, "-rd", "rec", "-r");
      Assert.Contains("2 directories created on remote server", output);
      Assert.True(File.Exists(Path.Combine(root, "rec", "d1", "d2", "two.txt")));
      Assert.True(File.Exists(Path.Combine(root, "rec", "d1", "one.txt")));
    }

    [Fact]
    public void DeletesRemoteOnlyFilesAndTrees()
    {
      string local = Local("del", "keep.txt");
      Directory.CreateDirectory(Path.Combine(root, "del", "old", "sub"));
      File.WriteAllText(Path.Combine(root, "del", "gone.txt"), "");
      File.WriteAllText(Path.Combine(root, "del", "old", "x.txt"), "");
      File.WriteAllText(Path.Combine(root, "del", "old", "sub", "y.txt"), "");

      // With -dr, gone.txt, old/x.txt and old/sub/y.txt count as 3 deleted files, and old and
      // old/sub as 2 deleted directories.
      string output = Run("-s", "127.0.0.1", "-ld", local, "-rd", "del", "-dr");
      Assert.Contains("3 files deleted from remote server", output);
      Assert.Contains("2 directories deleted from remote server", output);
      Assert.Equal(new[] { Path.Combine(root, "del", "keep.txt") }, Directory.GetFileSystemEntries(Path.Combine(root, "del")));
    }

    [Fact]
    public void IgnoreListsKeepFilesAndFoldersOff()
    {
      string local = Local("ign", "keep.txt", "skip.bak", "secret.txt", "cache/c.txt", "build_tmp/t.txt", "kept/k.txt");
      // skip.bak, secret.txt, cache and build_tmp are left out, so the remote side ends with
      // keep.txt, kept and kept/k.txt: 3 entries.
      Run("-s", "127.0.0.1", "-ld", local, "-rd", "ign", "-r", "-if", "*.bak,secret.txt", "-id", "cache", "-id", "*_tmp");
      string[] remote = Directory.GetFileSystemEntries(Path.Combine(root, "ign"), "*", SearchOption.AllDirectories);
      Assert.Equal(3, remote.Length);
      Assert.True(File.Exists(Path.Combine(root, "ign", "keep.txt")));
      Assert.True(File.Exists(Path.Combine(root, "ign", "kept", "k.txt")));
    }

    [Fact]
    public void WrongPasswordPutsNothing()
    {
      string local = Local("login", "a.txt");
      // The server accepts only the password anonymous for ftp, so login fails and the remote
      // folder stays empty.
      string output = Run("-s", "127.0.0.1", "-ld", local, "-rd", "login", "-u", "ftp", "-p", "wrong");
      Assert.DoesNotContain("files put", output);
      Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "login")));
    }

    [Fact]
    public void DebugTracesTheDecision()
    {
      string local = Local("debug", "a.txt");
      Assert.Contains("Remote file does not exist", Run("-s", "127.0.0.1", "-ld", local, "-rd", "debug", "-debug"));
      // The second run finds the file the first one put, so it reports it as up to date.
      Assert.Contains("Remote file is up to date", Run("-s", "127.0.0.1", "-ld", local, "-rd", "debug", "-debug"));
    }

    [Fact]
    public void BadCommandLinePrintsUsage()
    {
      string output = Run("-ld", ".");
      Assert.Contains("You must specify a server", output);
      Assert.Contains("Usage:", output);
      output = Run("-s", "127.0.0.1", "-bogus");
      Assert.Contains("Unknown option -bogus", output);
      Assert.Contains("Usage:", output);
    }

    [Fact]
    public void ShouldIgnoreMatchesSuffixOrWholeNameWithCase()
    {
      // A leading * matches a name suffix, other entries the whole name, matching is case
      // sensitive, and an empty list ignores nothing.
      StringCollection list = new StringCollection();
      Assert.False(App.ShouldIgnore(list, "a.doc"));
      list.AddRange(new[] { "*.doc", "foo" });
      Assert.True(App.ShouldIgnore(list, "a.doc"));
      Assert.True(App.ShouldIgnore(list, "foo"));
      Assert.False(App.ShouldIgnore(list, "foo.txt"));
      Assert.False(App.ShouldIgnore(list, "A.DOC"));
      Assert.False(App.ShouldIgnore(list, "Foo"));
    }
  }
}
