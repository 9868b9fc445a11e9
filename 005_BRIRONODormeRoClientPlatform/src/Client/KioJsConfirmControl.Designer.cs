namespace BRIRONO.DormeRo.Client.Platform.Client {
   partial class KioJsConfirmControl {
      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.RichTextBox msgTxt;

      protected override void Dispose(bool disposing) {
         if (disposing && (components != null)) {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Component Designer generated code

      private void InitializeComponent() {
         this.msgTxt = new System.Windows.Forms.RichTextBox();
         this.mainPanel.SuspendLayout();
         this.contentPanel.SuspendLayout();
         this.SuspendLayout();
         // 
         // msgTxt
         // 
         this.msgTxt.Location = new System.Drawing.Point(0, 0);
         this.msgTxt.Name = "msgTxt";
         this.msgTxt.Size = new System.Drawing.Size(312, 147);
         this.msgTxt.TabIndex = 0;
         this.msgTxt.Text = "";
         // 
         // mainPanel
         // 
         this.mainPanel.Location = new System.Drawing.Point(43, 52);
         this.mainPanel.Size = new System.Drawing.Size(456, 261);
         // 
         // okBtn
         // 
         this.okBtn.Location = new System.Drawing.Point(371, 207);
         // 
         // cancelBtn
         // 
         this.cancelBtn.Location = new System.Drawing.Point(280, 207);
         // 
         // contentPanel
         // 
         this.contentPanel.Controls.Add(this.msgTxt);
         this.contentPanel.Size = new System.Drawing.Size(456, 197);
         // 
         // KioJsConfirmControl
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Name = "KioJsAlertControl";
         this.Size = new System.Drawing.Size(545, 368);
         this.mainPanel.ResumeLayout(false);
         this.contentPanel.ResumeLayout(false);
         this.ResumeLayout(false);

      }

      #endregion
   }
}
