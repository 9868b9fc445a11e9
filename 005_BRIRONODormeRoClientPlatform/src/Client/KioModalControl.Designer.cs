namespace BRIRONO.DormeRo.Client.Platform.Client {
   partial class KioModalControl {
      /// <summary> 
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;
      protected System.Windows.Forms.Panel mainPanel;
      protected System.Windows.Forms.Button okBtn;
      protected System.Windows.Forms.Button cancelBtn;
      protected System.Windows.Forms.Panel contentPanel;

      /// <summary> 
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
      protected override void Dispose(bool disposing) {
         if (disposing && (components != null)) {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Component Designer generated code

      /// <summary> 
      /// Required method for Designer support - do not modify 
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
         this.mainPanel = new System.Windows.Forms.Panel();
         this.contentPanel = new System.Windows.Forms.Panel();
         this.cancelBtn = new System.Windows.Forms.Button();
         this.okBtn = new System.Windows.Forms.Button();
         this.mainPanel.SuspendLayout();
         this.SuspendLayout();
         // 
         // mainPanel
         // 
         this.mainPanel.Controls.Add(this.contentPanel);
         this.mainPanel.Controls.Add(this.cancelBtn);
         this.mainPanel.Controls.Add(this.okBtn);
         this.mainPanel.Location = new System.Drawing.Point(38, 29);
         this.mainPanel.Name = "mainPanel";
         this.mainPanel.Size = new System.Drawing.Size(386, 248);
         this.mainPanel.TabIndex = 0;
         this.mainPanel.Resize += new System.EventHandler(this.mainPanel_Resize);
         // 
         // contentPanel
         // 
         this.contentPanel.Location = new System.Drawing.Point(0, 0);
         this.contentPanel.Name = "contentPanel";
         this.contentPanel.Size = new System.Drawing.Size(386, 170);
         this.contentPanel.TabIndex = 2;
         // 
         // cancelBtn
         // 
         this.cancelBtn.Location = new System.Drawing.Point(198, 186);
         this.cancelBtn.Name = "cancelBtn";
         this.cancelBtn.Size = new System.Drawing.Size(75, 44);
         this.cancelBtn.TabIndex = 1;
         this.cancelBtn.Text = "Cancel";
         this.cancelBtn.UseVisualStyleBackColor = true;
         this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
         // 
         // okBtn
         // 
         this.okBtn.Location = new System.Drawing.Point(293, 186);
         this.okBtn.Name = "okBtn";
         this.okBtn.Size = new System.Drawing.Size(75, 44);
         this.okBtn.TabIndex = 0;
         this.okBtn.Text = "OK";
         this.okBtn.UseVisualStyleBackColor = true;
         this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
         // 
         // KioModalControl
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add(this.mainPanel);
         this.Name = "KioModalControl";
         this.Size = new System.Drawing.Size(478, 305);
         this.mainPanel.ResumeLayout(false);
         this.ResumeLayout(false);

      }

      #endregion
   }
}
