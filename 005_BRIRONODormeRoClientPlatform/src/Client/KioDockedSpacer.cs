/*
 * Fills a docked toolbar slot with a picture box that takes its background color and optional
 * image from the spacer settings, and resizes the box to match the element whenever the element's
 * size changes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using BRIRONO.DormeRo.Client.Platform.Shared;

namespace BRIRONO.DormeRo.Client.Platform.Client
{
  class KioDockedSpacer : KioDockedElement
  {
    #region Fields and Properties
    
    public PictureBox ImageControl
    {
      get;
      private set;
    }
        
    #endregion

    #region Construction

    /// <summary>Instantiate and initalize a KioDockedSpacer</summary>
    /// <param name="set"> The attributes of the button from the settings file.</param>
    public KioDockedSpacer(DockedUIElement set)
      : base(set)
    {
      // The settings passed in must be a DockedUISpacer, or this cast throws.
      var spacer = (DockedUISpacer)set;

      ImageControl = new PictureBox();
      ImageControl.BackColor = spacer.backgroundColor;

      if(spacer.imageStretchMode == DockedUISpacer.ImageStretchMode.Fill)
        ImageControl.SizeMode = PictureBoxSizeMode.StretchImage;
      
      try
      {
        // A path containing a colon is used as given, while any other path is appended to the
        // default user data directory; a failed load is only logged, leaving the spacer with no
        // image.
        if(!string.IsNullOrWhiteSpace(spacer.imagePath))
          ImageControl.Image = Image.FromFile((spacer.imagePath.IndexOf(':') != -1) ? spacer.imagePath : Globals.DefaultUserDataDirectory + spacer.imagePath);
      }
      catch(Exception ex)
      {
        Log.Err("Could not set image for toolbar spacer.  Image Path: " + spacer.imagePath + ".  " + ex.Message);
      }

      Controls.Add(ImageControl);
    }
    #endregion

    protected override void OnSizeChanged(EventArgs e)
    {
      // Keeps the picture box covering the whole element.
      ImageControl.Size = Size;

      base.OnSizeChanged(e);
    }
  }
}
