#pragma warning disable 1591

namespace PRIRETIA.ACE.ResourceManagement.Foundation.Implementation
{
    partial class  StringHolder
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.PictureBox pbSplash;
        private System.Windows.Forms.PictureBox fireMVSplash;
        private System.Windows.Forms.PictureBox RadionPicturBox;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.PictureBox XGPPictureBox;
        private System.Windows.Forms.PictureBox FireGlPictureBox;
        private System.Windows.Forms.PictureBox FireMVPictureBox;

        private System.Windows.Forms.PictureBox pbBannerImagePX;

        private System.Windows.Forms.PictureBox RadionPremiumPicturBox;

        private System.Windows.Forms.PictureBox RadionPremiumPicturBox_SmallLogo;

        private System.Windows.Forms.PictureBox RadionPicturBox_SmallLogo;

        private System.Windows.Forms.PictureBox FireGlPictureBox_SmallLogo;

        private System.Windows.Forms.PictureBox XGPPictureBox_SmallLogo;

        private System.Windows.Forms.PictureBox FireMVPictureBox_SmallLogo;

        private System.Windows.Forms.PictureBox pbCCCBannerOld;
        private System.Windows.Forms.PictureBox pbCCCBannerNew;
        private System.Windows.Forms.PictureBox FusionPictureBox;
        private System.Windows.Forms.PictureBox pictFusionPicturBox_SmallLogoureBox1;
        private System.Windows.Forms.PictureBox pbCCCBannerFusion;
        private System.Windows.Forms.PictureBox pbCCCBannerOldFusion;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StringHolder));
            this.pbSplash = new System.Windows.Forms.PictureBox();
            this.fireMVSplash = new System.Windows.Forms.PictureBox();
            this.RadionPicturBox = new System.Windows.Forms.PictureBox();
            this.XGPPictureBox = new System.Windows.Forms.PictureBox();
            this.FireGlPictureBox = new System.Windows.Forms.PictureBox();
            this.FireMVPictureBox = new System.Windows.Forms.PictureBox();
            this.pbBannerImagePX = new System.Windows.Forms.PictureBox();
            this.RadionPremiumPicturBox = new System.Windows.Forms.PictureBox();

            this.RadionPremiumPicturBox_SmallLogo = new System.Windows.Forms.PictureBox();
            this.RadionPicturBox_SmallLogo = new System.Windows.Forms.PictureBox();
            this.FireGlPictureBox_SmallLogo = new System.Windows.Forms.PictureBox();
            this.XGPPictureBox_SmallLogo = new System.Windows.Forms.PictureBox();
            this.FireMVPictureBox_SmallLogo = new System.Windows.Forms.PictureBox();

            this.pbCCCBannerOld = new System.Windows.Forms.PictureBox();
            this.pbCCCBannerNew = new System.Windows.Forms.PictureBox();
            this.FusionPictureBox = new System.Windows.Forms.PictureBox();
            pictFusionPicturBox_SmallLogoureBox1 = new System.Windows.Forms.PictureBox();
            pbCCCBannerFusion = new System.Windows.Forms.PictureBox();
            pbCCCBannerOldFusion = new System.Windows.Forms.PictureBox();

            ((System.ComponentModel.ISupportInitialize)(this.pbSplash)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.fireMVSplash)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPicturBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.XGPPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireGlPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireMVPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbBannerImagePX)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPremiumPicturBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPremiumPicturBox_SmallLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPicturBox_SmallLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireGlPictureBox_SmallLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.XGPPictureBox_SmallLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireMVPictureBox_SmallLogo)).BeginInit();

            ((System.ComponentModel.ISupportInitialize)(this.pbCCCBannerOld)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCCCBannerNew)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.FusionPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictFusionPicturBox_SmallLogoureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pbCCCBannerFusion).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pbCCCBannerOldFusion).BeginInit();

            this.SuspendLayout();
            // 
            // pbSplash
            // 
            this.pbSplash.Image = ((System.Drawing.Image)(resources.GetObject("pbSplash.Image")));
            this.pbSplash.Location = new System.Drawing.Point(0, 129);
            this.pbSplash.Name = "pbSplash";
            this.pbSplash.Size = new System.Drawing.Size(590, 310);
            this.pbSplash.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbSplash.TabIndex = 1;
            this.pbSplash.TabStop = false;
            this.pbSplash.Tag = "name=pbSplashScreen,GraphicsProductType=Radeon|FireGL|Mobile|XGP|RadeonPremium";
            // 
            // fireMVSplash
            // 
            this.fireMVSplash.Image = ((System.Drawing.Image)(resources.GetObject("fireMVSplash.Image")));
            this.fireMVSplash.Location = new System.Drawing.Point(3, 449);
            this.fireMVSplash.Name = "fireMVSplash";
            this.fireMVSplash.Size = new System.Drawing.Size(385, 220);
            this.fireMVSplash.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.fireMVSplash.TabIndex = 2;
            this.fireMVSplash.TabStop = false;
            this.fireMVSplash.Tag = "name=pbSplashScreen,GraphicsProductType=FireMV";
            this.fireMVSplash.Visible = false;

            // 
            // RadionPicturBox
            //
            this.RadionPicturBox.Image = ((System.Drawing.Image)(resources.GetObject("RadionPicturBox.Image")));
            this.RadionPicturBox.Location = new System.Drawing.Point(0, 3);
            this.RadionPicturBox.Name = "RadionPicturBox";
            this.RadionPicturBox.Size = new System.Drawing.Size(131, 108);
            this.RadionPicturBox.TabIndex = 3;
            this.RadionPicturBox.TabStop = false;
            this.RadionPicturBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=Radeon|Mobile|Integrated";

            // 
            // XGPPictureBox
            // 
            this.XGPPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("XGPPictureBox.Image")));
            this.XGPPictureBox.Location = new System.Drawing.Point(411, 3);
            this.XGPPictureBox.Name = "XGPPictureBox";
            this.XGPPictureBox.Size = new System.Drawing.Size(116, 108);
            this.XGPPictureBox.TabIndex = 27;
            this.XGPPictureBox.TabStop = false;
            this.XGPPictureBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=XGP";
            // 
            // FireGlPictureBox
            // 
            this.FireGlPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("FireGlPictureBox.Image")));
            this.FireGlPictureBox.Location = new System.Drawing.Point(274, 3);
            this.FireGlPictureBox.Name = "FireGlPictureBox";
            this.FireGlPictureBox.Size = new System.Drawing.Size(131, 108);
            this.FireGlPictureBox.TabIndex = 26;
            this.FireGlPictureBox.TabStop = false;
            this.FireGlPictureBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=FireGL";
            // 
            // FireMVPictureBox
            // 
            this.FireMVPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("FireMVPictureBox.Image")));
            this.FireMVPictureBox.Location = new System.Drawing.Point(137, 3);
            this.FireMVPictureBox.Name = "FireMVPictureBox";
            this.FireMVPictureBox.Size = new System.Drawing.Size(131, 108);
            this.FireMVPictureBox.TabIndex = 25;
            this.FireMVPictureBox.TabStop = false;
            this.FireMVPictureBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=FireMV";
            // 
            // pbBannerImagePX
            // 
            this.pbBannerImagePX.Image = ((System.Drawing.Image)(resources.GetObject("pbBannerImagePX.Image")));
            this.pbBannerImagePX.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pbBannerImagePX.Location = new System.Drawing.Point(441, 602);
            this.pbBannerImagePX.Name = "pbBannerImagePX";
            this.pbBannerImagePX.Size = new System.Drawing.Size(112, 42);
            this.pbBannerImagePX.TabIndex = 35;
            this.pbBannerImagePX.TabStop = false;
            this.pbBannerImagePX.Tag = "name=PXBanner,PXType=OtherBrand";

            // 
            // RadionPremiumPicturBox
            // 
            this.RadionPremiumPicturBox.Image = ((System.Drawing.Image)(resources.GetObject("RadionPremiumPicturBox.Image")));
            this.RadionPremiumPicturBox.Location = new System.Drawing.Point(533, 0);
            this.RadionPremiumPicturBox.Name = "RadionPremiumPicturBox";
            this.RadionPremiumPicturBox.Size = new System.Drawing.Size(108, 100);
            this.RadionPremiumPicturBox.TabIndex = 36;
            this.RadionPremiumPicturBox.TabStop = false;
            this.RadionPremiumPicturBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=RadeonPremium|Discrete";

            // 
            // RadionPremiumPicturBox_SmallLogo
            // 
            this.RadionPremiumPicturBox_SmallLogo.Image = ((System.Drawing.Image)(resources.GetObject("RadionPremiumPicturBox_SmallLogo.Image")));
            this.RadionPremiumPicturBox_SmallLogo.Location = new System.Drawing.Point(596, 123);
            this.RadionPremiumPicturBox_SmallLogo.Name = "RadionPremiumPicturBox_SmallLogo";
            this.RadionPremiumPicturBox_SmallLogo.Size = new System.Drawing.Size(71, 69);
            this.RadionPremiumPicturBox_SmallLogo.TabIndex = 37;
            this.RadionPremiumPicturBox_SmallLogo.TabStop = false;
            this.RadionPremiumPicturBox_SmallLogo.Tag = "name=pbxBadge,GraphicsProductType=RadeonPremium|Discrete";
            // 
            // RadionPicturBox_SmallLogo
            // 
            this.RadionPicturBox_SmallLogo.Image = ((System.Drawing.Image)(resources.GetObject("RadionPicturBox_SmallLogo.Image")));
            this.RadionPicturBox_SmallLogo.Location = new System.Drawing.Point(596, 198);
            this.RadionPicturBox_SmallLogo.Name = "RadionPicturBox_SmallLogo";
            this.RadionPicturBox_SmallLogo.Size = new System.Drawing.Size(71, 66);
            this.RadionPicturBox_SmallLogo.TabIndex = 38;
            this.RadionPicturBox_SmallLogo.TabStop = false;
            this.RadionPicturBox_SmallLogo.Tag = "name=pbxBadge,GraphicsProductType=Radeon|Mobile|Integrated";
            // 
            // FireGlPictureBox_SmallLogo
            // 
            this.FireGlPictureBox_SmallLogo.Image = ((System.Drawing.Image)(resources.GetObject("FireGlPictureBox_SmallLogo.Image")));
            this.FireGlPictureBox_SmallLogo.Location = new System.Drawing.Point(596, 270);
            this.FireGlPictureBox_SmallLogo.Name = "FireGlPictureBox_SmallLogo";
            this.FireGlPictureBox_SmallLogo.Size = new System.Drawing.Size(71, 69);
            this.FireGlPictureBox_SmallLogo.TabIndex = 39;
            this.FireGlPictureBox_SmallLogo.TabStop = false;
            this.FireGlPictureBox_SmallLogo.Tag = "name=pbxBadge,GraphicsProductType=FireGL";
            // 
            // XGPPictureBox_SmallLogo
            // 
            this.XGPPictureBox_SmallLogo.Image = ((System.Drawing.Image)(resources.GetObject("XGPPictureBox_SmallLogo.Image")));
            this.XGPPictureBox_SmallLogo.Location = new System.Drawing.Point(596, 345);
            this.XGPPictureBox_SmallLogo.Name = "XGPPictureBox_SmallLogo";
            this.XGPPictureBox_SmallLogo.Size = new System.Drawing.Size(71, 65);
            this.XGPPictureBox_SmallLogo.TabIndex = 40;
            this.XGPPictureBox_SmallLogo.TabStop = false;
            this.XGPPictureBox_SmallLogo.Tag = "name=pbxBadge,GraphicsProductType=XGP";
            // 
            // FireMVPictureBox_SmallLogo
            // 
            this.FireMVPictureBox_SmallLogo.Image = ((System.Drawing.Image)(resources.GetObject("FireMVPictureBox_SmallLogo.Image")));
            this.FireMVPictureBox_SmallLogo.Location = new System.Drawing.Point(596, 416);
            this.FireMVPictureBox_SmallLogo.Name = "FireMVPictureBox_SmallLogo";
            this.FireMVPictureBox_SmallLogo.Size = new System.Drawing.Size(79, 69);
            this.FireMVPictureBox_SmallLogo.TabIndex = 41;
            this.FireMVPictureBox_SmallLogo.TabStop = false;
            this.FireMVPictureBox_SmallLogo.Tag = "name=pbxBadge,GraphicsProductType=FireMV";

            // 
            // pbCCCBannerOld
            // 
            this.pbCCCBannerOld.Image = ((System.Drawing.Image)(resources.GetObject("pbCCCBannerOld.Image")));
            this.pbCCCBannerOld.InitialImage = null;
            this.pbCCCBannerOld.Location = new System.Drawing.Point(441, 497);
            this.pbCCCBannerOld.Name = "pbCCCBannerOld";
            this.pbCCCBannerOld.Size = new System.Drawing.Size(112, 42);
            this.pbCCCBannerOld.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbCCCBannerOld.TabIndex = 42;
            this.pbCCCBannerOld.TabStop = false;
            this.pbCCCBannerOld.Tag = "name=DashboardBanner|HKAndPMOldUIBanner|CustViewBanner|DashboardBanner_HV|DashboardBanner_Pf|PXATIBanner|SingleAspectBanner,GraphicsProductType=Radeon|FireGL|FireMV|Mobile|XGP|RadeonPremium";
            // 
            // pbCCCBannerNew
            // 
            this.pbCCCBannerNew.Image = ((System.Drawing.Image)(resources.GetObject("pbCCCBannerNew.Image")));
            this.pbCCCBannerNew.Location = new System.Drawing.Point(441, 545);
            this.pbCCCBannerNew.Name = "pbCCCBannerNew";
            this.pbCCCBannerNew.Size = new System.Drawing.Size(112, 42);
            this.pbCCCBannerNew.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbCCCBannerNew.TabIndex = 43;
            this.pbCCCBannerNew.TabStop = false;
            this.pbCCCBannerNew.Tag = "name=DashboardBannerNew|HKAndPMNewUIBanner,GraphicsProductType=Radeon|FireGL|FireMV|Mobile|XGP|RadeonPremium";
            //
            // FusionPictureBox
            //
            this.FusionPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("FusionPictureBox.Image")));
            this.FusionPictureBox.Location = new System.Drawing.Point(666, 3);
            this.FusionPictureBox.Name = "FusionPictureBox";
            this.FusionPictureBox.Size = new System.Drawing.Size(109, 97);
            this.FusionPictureBox.TabIndex = 44;
            this.FusionPictureBox.TabStop = false;
            this.FusionPictureBox.Tag = "name=pbLogoInStartTab|pbLogoGfx|pbLogoHV|pbLogoPtf|catalystBox,GraphicsProductType=Fusion";
            // 
            // pictFusionPicturBox_SmallLogoureBox1
            // 
            pictFusionPicturBox_SmallLogoureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictFusionPicturBox_SmallLogoureBox1.Image")));
            pictFusionPicturBox_SmallLogoureBox1.Location = new System.Drawing.Point(673, 123);
            pictFusionPicturBox_SmallLogoureBox1.Name = "pictFusionPicturBox_SmallLogoureBox1";
            pictFusionPicturBox_SmallLogoureBox1.Size = new System.Drawing.Size(71, 66);
            pictFusionPicturBox_SmallLogoureBox1.TabIndex = 45;
            pictFusionPicturBox_SmallLogoureBox1.TabStop = false;
            pictFusionPicturBox_SmallLogoureBox1.Tag = "name=pbxBadge,GraphicsProductType=Fusion";
            // 
            // pbCCCBannerFusion
            // 
            pbCCCBannerFusion.Image = ((System.Drawing.Image)(resources.GetObject("pbCCCBannerFusion.Image")));
            pbCCCBannerFusion.Location = new System.Drawing.Point(596, 491);
            pbCCCBannerFusion.Name = "pbCCCBannerFusion";
            pbCCCBannerFusion.Size = new System.Drawing.Size(112, 42);
            pbCCCBannerFusion.TabIndex = 46;
            pbCCCBannerFusion.TabStop = false;
            pbCCCBannerFusion.Tag = "name=DashboardBannerNew|HKAndPMNewUIBanner,GraphicsProductType=Fusion";
            // 
            // pbCCCBannerOldFusion
            // 
            pbCCCBannerOldFusion.Image = ((System.Drawing.Image)(resources.GetObject("pbCCCBannerOldFusion.Image")));
            pbCCCBannerOldFusion.Location = new System.Drawing.Point(596, 540);
            pbCCCBannerOldFusion.Name = "pbCCCBannerOldFusion";
            pbCCCBannerOldFusion.Size = new System.Drawing.Size(100, 50);
            pbCCCBannerOldFusion.TabIndex = 47;
            pbCCCBannerOldFusion.TabStop = false;
            pbCCCBannerOldFusion.Tag = "name=DashboardBanner|HKAndPMOldUIBanner|CustViewBanner|DashboardBanner_HV|DashboardBanner_Pf|PXATIBanner|SingleAspectBanner,GraphicsProductType=Fusion";
            // 
            // StringHolder
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            this.Controls.Add(this.pbCCCBannerOldFusion);
            this.Controls.Add(this.pbCCCBannerFusion);
            this.Controls.Add(pictFusionPicturBox_SmallLogoureBox1);
            this.Controls.Add(this.FusionPictureBox);
            this.Controls.Add(this.pbCCCBannerNew);
            this.Controls.Add(this.pbCCCBannerOld);
            this.Controls.Add(this.FireMVPictureBox_SmallLogo);
            this.Controls.Add(this.XGPPictureBox_SmallLogo);
            this.Controls.Add(this.FireGlPictureBox_SmallLogo);
            this.Controls.Add(this.RadionPicturBox_SmallLogo);
            this.Controls.Add(this.RadionPremiumPicturBox_SmallLogo);
            this.Controls.Add(this.RadionPremiumPicturBox);
            this.Controls.Add(this.pbBannerImagePX);
            this.Controls.Add(this.XGPPictureBox);
            this.Controls.Add(this.FireGlPictureBox);
            this.Controls.Add(this.FireMVPictureBox);
            this.Controls.Add(this.RadionPicturBox);
            this.Controls.Add(this.fireMVSplash);
            this.Controls.Add(this.pbSplash);
            this.Name = "StringHolder";
            this.Size = new System.Drawing.Size(908, 669);
            ((System.ComponentModel.ISupportInitialize)(this.pbSplash)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.fireMVSplash)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPicturBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.XGPPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireGlPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireMVPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbBannerImagePX)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPremiumPicturBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.RadionPremiumPicturBox_SmallLogo)).EndInit();
            
            ((System.ComponentModel.ISupportInitialize)(this.RadionPicturBox_SmallLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireGlPictureBox_SmallLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.XGPPictureBox_SmallLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FireMVPictureBox_SmallLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCCCBannerOld)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbCCCBannerNew)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.FusionPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pictFusionPicturBox_SmallLogoureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pbCCCBannerFusion)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(pbCCCBannerOldFusion)).EndInit();
            this.ResumeLayout(false);
        }

    }
}
#pragma warning restore 1591
