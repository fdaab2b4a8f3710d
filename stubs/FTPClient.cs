// Stand-in for the edtFTPnet FTP client library, which no registry here serves. It holds only the
// members that ftpsync calls and hands the protocol on to the NuGet package FluentFTP; commands the
// server refuses become FTPException.
using FluentFTP;
using FluentFTP.Exceptions;
using System;
using System.Globalization;
using System.Linq;

namespace com.enterprisedt.net.ftp
{
  public enum FTPTransferType
  {
    BINARY = FtpDataType.Binary
  }

  public class FTPException : Exception
  {
    public FTPException(string message) : base(message)
    {
    }
  }

  public class FTPReply
  {
    public string ReplyCode { get; set; }
    public string ReplyText { get; set; }
  }

  public class FTPClient
  {
    private readonly FtpClient client;

    // The program has no port option, so the standard FTP port is used.
    public FTPClient(string remoteHost)
    {
      client = new FtpClient(remoteHost, 21);
      // ftpsync climbs back out of each remote directory with "..".
      client.Config.SanitizeTraversal = false;
    }

    public FTPReply LastValidReply
    {
      get { return new FTPReply { ReplyCode = client.LastReply.Code, ReplyText = client.LastReply.Message }; }
    }

    public FTPTransferType TransferType
    {
      set { client.Config.UploadDataType = (FtpDataType)value; }
    }

    public void Login(string user, string password)
    {
      client.Credentials = new System.Net.NetworkCredential(user, password);
      Run(() => client.Connect());
    }

    public void Chdir(string dir)
    {
      Run(() => client.SetWorkingDirectory(dir));
    }

    public string Pwd()
    {
      return client.GetWorkingDirectory();
    }

    public string[] Dir()
    {
      return client.GetNameListing().Where(name => name != "." && name != "..").ToArray();
    }

    public void Delete(string file)
    {
      Run(() => client.DeleteFile(file));
    }

    // RMD removes this one directory; FluentFTP's DeleteDirectory would empty it first.
    public void Rmdir(string dir)
    {
      Command("RMD " + dir);
    }

    public void Mkdir(string dir)
    {
      Command("MKD " + dir);
    }

    // The MDTM reply is read here, since FluentFTP's GetModifiedTime hides a missing file.
    public DateTime ModTime(string file)
    {
      FtpReply reply = Command("MDTM " + file);
      return DateTime.ParseExact(reply.Message.Substring(0, 14), "yyyyMMddHHmmss",
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    public void Put(string localPath, string remoteFile)
    {
      Run(() => client.UploadFile(localPath, remoteFile, FtpRemoteExists.Overwrite));
    }

    public void Quit()
    {
      client.Disconnect();
    }

    private FtpReply Command(string command)
    {
      FtpReply reply = client.Execute(command);
      if (!reply.Success)
      {
        throw new FTPException(reply.Code + " " + reply.Message);
      }
      return reply;
    }

    private static void Run(Action action)
    {
      try
      {
        action();
      }
      catch (FtpCommandException e)
      {
        throw new FTPException(e.Message);
      }
    }
  }
}
