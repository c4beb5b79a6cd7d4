namespace XK16_8_4
{
    partial class Xk16_8_4_
    {
        /// <summary> 
        /// Cleanup any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = System.IntPtr.Zero;
            base.Dispose(disposing);
        }
    }
}
