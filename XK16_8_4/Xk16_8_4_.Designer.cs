namespace XK16_8_4
{
    partial class Xk16_8_4_
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            timer1 = new System.Windows.Forms.Timer(components);
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 50;
            timer1.Tick += new System.EventHandler(timer1_Tick);
        }

        #endregion
    }
}
