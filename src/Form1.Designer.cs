namespace WorkDiaryMatePatcher
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            headerLabel = new System.Windows.Forms.Label();
            currentAction = new System.Windows.Forms.Label();
            waitGif = new System.Windows.Forms.PictureBox();
            exitButton = new System.Windows.Forms.Button();
            pleaseWaitLabel = new System.Windows.Forms.Label();
            currentActionLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)waitGif).BeginInit();
            SuspendLayout();
            // 
            // headerLabel
            // 
            headerLabel.AutoSize = true;
            headerLabel.Location = new System.Drawing.Point(171, 26);
            headerLabel.Name = "headerLabel";
            headerLabel.Size = new System.Drawing.Size(152, 20);
            headerLabel.TabIndex = 0;
            headerLabel.Text = "Updating Application";
            // 
            // currentAction
            // 
            currentAction.AutoSize = true;
            currentAction.Location = new System.Drawing.Point(171, 70);
            currentAction.Name = "currentAction";
            currentAction.Size = new System.Drawing.Size(149, 20);
            currentAction.TabIndex = 1;
            currentAction.Text = "Checking for updates";
            // 
            // waitGif
            // 
            waitGif.InitialImage = (System.Drawing.Image)resources.GetObject("waitGif.InitialImage");
            waitGif.Location = new System.Drawing.Point(360, 70);
            waitGif.Name = "waitGif";
            waitGif.Size = new System.Drawing.Size(55, 51);
            waitGif.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            waitGif.TabIndex = 2;
            waitGif.TabStop = false;
            waitGif.WaitOnLoad = true;
            // 
            // exitButton
            // 
            exitButton.Location = new System.Drawing.Point(181, 136);
            exitButton.Name = "exitButton";
            exitButton.Size = new System.Drawing.Size(94, 29);
            exitButton.TabIndex = 3;
            exitButton.Text = "button1";
            exitButton.UseVisualStyleBackColor = true;
            exitButton.Visible = false;
            exitButton.Click += exitButton_Click;
            // 
            // pleaseWaitLabel
            // 
            pleaseWaitLabel.AutoSize = true;
            pleaseWaitLabel.Location = new System.Drawing.Point(181, 113);
            pleaseWaitLabel.Name = "pleaseWaitLabel";
            pleaseWaitLabel.Size = new System.Drawing.Size(83, 20);
            pleaseWaitLabel.TabIndex = 4;
            pleaseWaitLabel.Text = "Please wait";
            // 
            // currentActionLabel
            // 
            currentActionLabel.AutoSize = true;
            currentActionLabel.Location = new System.Drawing.Point(48, 70);
            currentActionLabel.Name = "currentActionLabel";
            currentActionLabel.Size = new System.Drawing.Size(107, 20);
            currentActionLabel.TabIndex = 5;
            currentActionLabel.Text = "Current Action:";
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(551, 177);
            ControlBox = false;
            Controls.Add(currentActionLabel);
            Controls.Add(pleaseWaitLabel);
            Controls.Add(exitButton);
            Controls.Add(waitGif);
            Controls.Add(currentAction);
            Controls.Add(headerLabel);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Form1";
            Text = "Work Diary Mate Updater";
            ((System.ComponentModel.ISupportInitialize)waitGif).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.Label headerLabel;
        private System.Windows.Forms.Label currentAction;
        private System.Windows.Forms.PictureBox waitGif;
        private System.Windows.Forms.Button exitButton;
        private System.Windows.Forms.Label pleaseWaitLabel;
        private System.Windows.Forms.Label currentActionLabel;
    }
}
