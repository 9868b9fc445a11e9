using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Xml.Linq;


using BRIRONO.Shared.UtilityLib.HttpPostHelper;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  internal sealed class GetContentListTask : XmlServerTaskBase<GetContentListTask.UpdateFileList>
  {
    public string UpdateRootDir { get; private set; }

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.ContentUpdate; }
    }

    protected override string ClientName
    {
      get { return ""; }
    }

    public GetContentListTask(string contentUpdateRootDir)
    {
      UpdateRootDir = contentUpdateRootDir;
      if (!UpdateRootDir.EndsWith("\\"))
        UpdateRootDir += "\\";
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      XDocument doc = PrepareBaseXml();

      XElement elem = new XElement("Base");
      elem.Value = UpdateRootDir ?? "";

      doc.Root.Add(elem);
      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<UpdateFileList> ProcessResult(KWSMWCommResult result)
    {
      if (!result.Success)
        return new ServerTaskResult<UpdateFileList>(null, result.Exception, result.Success);

      UpdateFileList localList = new UpdateFileList();

      XDocument doc = XDocument.Parse(result.ResultData);

      XAttribute att = doc.Root.Attribute("Ver");
      localList.ServerRevision = int.Parse(att.Value);

      var fileElements = doc.Root.Elements("F");
      foreach (XElement elem in fileElements)
      {
        UpdateFile upFile = new UpdateFile();

        att = elem.Attribute("ID");
        upFile.Id = long.Parse(att.Value);

        att = elem.Attribute("File");
        upFile.FileName = att.Value.Replace('/','\\').TrimStart(new char[] { '\\' });

        att = elem.Attribute("SubDir");
        upFile.Directory = att.Value.Replace('/', '\\').TrimStart(new char[] { '\\' });
        if (upFile.Directory.Length > 0 && !upFile.Directory.EndsWith("\\"))
          upFile.Directory += "\\";

        att = elem.Attribute("Cmd");
        upFile.Command = GetUpdateCommandFromAttribute(att == null ? null : att.Value);

        att = elem.Attribute("URL");
        upFile.Url = att.Value;
        if (!upFile.Url.EndsWith("/"))
          upFile.Url += "/";
        upFile.Url += upFile.FileName;

        att = elem.Attribute("Ver");
        upFile.RevisionId = att.Value;

        att = elem.Attribute("Size");
        if (att != null && !string.IsNullOrEmpty(att.Value))
          upFile.Size = long.Parse(att.Value);

        att = elem.Attribute("Hash");
        upFile.Hash = att == null ? null : att.Value;
        
        upFile.TempFilePath = Globals.ContentUpdateTempDirectory + upFile.RevisionId + "\\" +
            upFile.Directory + upFile.FileName;

        upFile.DestinationPath = UpdateRootDir + upFile.Directory + upFile.FileName;
        upFile.DownloadSucceeded = upFile.Command == UpdateCommands.Delete;
        upFile.DeleteSucceeded = !(upFile.Command == UpdateCommands.Delete);
        upFile.CopySucceeded = upFile.Command == UpdateCommands.Delete ||
            upFile.Command == UpdateCommands.Merge;

        // Only process files we support.
        if (upFile.Command != UpdateCommands.NotSupported)
          localList.Add(upFile);
      }

      return new ServerTaskResult<UpdateFileList>(localList, result.Exception, result.Success);
    }

    private UpdateCommands GetUpdateCommandFromAttribute(string attrval)
    {
      if (attrval == null)
        return UpdateCommands.NotSupported;

      UpdateCommands[] contUpdCmdVals = Enum.GetValues(typeof(UpdateCommands)) as UpdateCommands[];
      if (contUpdCmdVals == null)
        return UpdateCommands.NotSupported;

      return contUpdCmdVals.FirstOrDefault(cmd => cmd.GetDescriptionAttribute() == attrval);
    }

    public enum UpdateCommands
    {
      NotSupported = 0,
      [Description( "copy" )] Copy = 1,
      [Description( "merge" )] Merge = 2,
      [Description( "register" )] Register = 3,
      [Description( "cmd" )] Execute = 4,
      [Description( "service_cmd" )] ServiceExecute = 5,
      [Description( "delete" )] Delete = 6,
      [Description( "unzip" )] Unzip = 7
    }

    /// <summary>
    /// Represents the list of files the server gave.
    /// </summary>
    public class UpdateFileList : List<UpdateFile>
    {
      /// <summary>
      /// Represents the most recent content update on the server.
      /// </summary>
      public int ServerRevision { get; set; }


    }

    /// <summary>
    /// Represents an update file, containing information of what actions to take.
    /// </summary>
    public class UpdateFile
    {
      /// <summary>
      /// Represents the ID of the file on the server.
      /// </summary>
      public long Id { get; set; }

      /// <summary>
      /// Represents the name of the file to update.
      /// </summary>
      public string FileName { get; set; }

      /// <summary>
      /// Represents the directory where to update the file.
      /// </summary>
      public string Directory { get; set; }

      /// <summary>
      /// Represents the command to take on the file.
      /// </summary>
      public UpdateCommands Command { get; set; }

      /// <summary>
      /// Represents the url to download the file from.
      /// </summary>
      public string Url { get; set; }

      /// <summary>
      /// Represents the version indentifier of the file.
      /// </summary>
      public string RevisionId { get; set; }

      /// <summary>
      /// Represents the size of the file, in bytes.
      /// </summary>
      public long? Size { get; set; }

      /// <summary>
      /// Represents the hash of the file, as given by the server itself. The type of hash might vary between updates.
      /// </summary>
      public string Hash { get; set; }

      // Client use only...

      /// <summary>
      /// Represents the temporary location on the client where the file is downloaded to.
      /// </summary>
      public string TempFilePath { get; set; }

      /// <summary>
      /// Represents the final destination of this file on the client computer.
      /// </summary>
      public string DestinationPath { get; set; }

      /// <summary>
      /// Represents whether the file was downloaded successfully or not.
      /// </summary>
      public bool DownloadSucceeded { get; set; }

      /// <summary>
      /// Represents whether the old file was deleted successfully or not.
      /// </summary>
      public bool DeleteSucceeded { get; set; }

      /// <summary>
      /// Represents whether the file was copied successfully or not.
      /// </summary>
      public bool CopySucceeded { get; set; }

      /// <summary>
      /// Represents the reason this file update failed.
      /// </summary>
      public string LastError { get; set; }
    }
  }
}
