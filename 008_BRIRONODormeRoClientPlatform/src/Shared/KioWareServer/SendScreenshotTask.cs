using System;
using System.Linq;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO;

using BRIRONO.Shared.UtilityLib.HttpPostHelper;
using System.Drawing.Drawing2D;

namespace BRIRONO.DormeRo.Client.Platform.Shared.KioWareServer
{
  /// <summary>
  /// Defines the arguments needed in order to send a screenshot to KioWare server. The server assumes that the screenshot will be a binary stream with a JPEG image.
  /// </summary>
  internal sealed class SendScreenshotTask : XmlServerTaskBase<bool>
  {
    private long quality;
    private float ratio;

    protected override ServerFunctions ServerProc
    {
      get { return ServerFunctions.SendScreeshot; }
    }

    public SendScreenshotTask()
      : this(90, 100)
    { }

    /// <summary>
    /// Creates a class that will represent the send screenshot task.
    /// </summary>
    /// <param name="jpgQuality">Quality for the JPEG compression ranging from 1 to 100, where
    /// 100 is the best quality.
    /// The values 0 and >100 are mapped to 1 and 100 respectively.</param>
    /// <param name="jpgScale">Scale for the JPEG image, ranging from 1 to 100</param>
    public SendScreenshotTask(byte jpgQuality, byte jpgScale)
    {
      quality = jpgQuality;
      if (quality > 100)
        quality = 100;
      else if (quality < 1)
        quality = 1;

      ratio = (float)jpgScale / 100;
    }

    protected override void PrepareData(HttpPostHelper postHelper)
    {
      Rectangle bounds = SystemInformation.VirtualScreen;

      MemoryStream imgStream = new MemoryStream();

      using (Bitmap scrSS = new Bitmap(bounds.Width, bounds.Height))
      {
        using (Graphics graph = Graphics.FromImage(scrSS))
          graph.CopyFromScreen(bounds.X, bounds.Y, 0, 0, scrSS.Size, CopyPixelOperation.SourceCopy);

        ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        EncoderParameters prms = new EncoderParameters()
        {
          Param = new EncoderParameter[]
            {
              new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality)
            }
        };

        if (ratio == 1f)
          scrSS.Save(imgStream, jpegCodec, prms);
        else
        {
          int nWidth = (int)Math.Ceiling(scrSS.Width * ratio);
          int nHeight = (int)Math.Ceiling(scrSS.Height * ratio);
          using (Bitmap scaledImg = new Bitmap(nWidth, nHeight))
          {
            using (Graphics graph = Graphics.FromImage(scaledImg))
            {
              graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
              graph.CompositingQuality = CompositingQuality.HighQuality;
              graph.SmoothingMode = SmoothingMode.HighQuality;

              graph.DrawImage(scrSS, 0, 0, scaledImg.Width, scaledImg.Height);
            }
            scaledImg.Save(imgStream, jpegCodec, prms);
          }
        }
        imgStream.Seek(0, SeekOrigin.Begin);
      }

      postHelper.AddFile("SS", "SS", "application/octet-stream", imgStream, true /* closeOnDispose */);

      XDocument doc = PrepareBaseXml();

      XElement img = new XElement("Bitmap");
      img.SetAttributeValue("name", "SS");
      doc.Root.Add(img);

      postHelper.AddFile("XmlFormat", "XmlFormat", doc.ToString());
    }

    protected override ServerTaskResult<bool> ProcessResult(KWSMWCommResult result)
    {
      return new ServerTaskResult<bool>(result.Success, result.Exception, result.Success);
    }
  }
}
