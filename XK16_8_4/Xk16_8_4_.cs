/*
 * Wraps a family of USB HID button devices as a WinForms component. Enumerate opens matching
 * PIEHid32Net devices, asks each one for its unit ID, firmware and lock state, and records them in
 * ConnectedDevices, whose PieHandle indexes the shared devices array. Each public command method
 * checks an index and the three target filters, then writes one zero-filled output report whose
 * byte 1 selects the command. A 50 ms timer drains input reports, compares them with each entry's
 * lastdata and raises ButtonChange, GenerateReportData and deferred DeviceUnplug events.
 * MessageSnooper watches the parent form's window so that a device arrival re-runs Enumerate, and
 * HandlePIEHidError removes entries on a library error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Security.Permissions;
using PIEHid32Net;

namespace XK16_8_4
{
    [ToolboxBitmap(typeof(Xk16_8_4_), "Resources.Xk60_80_.bmp")]
    [ToolboxItem(true)]
    [DefaultEvent("ButtonChange")]
    public partial class Xk16_8_4_ : Component, PIEErrorHandler
    {
        /// <summary>
        /// Each target filter uses -1 for any value. Enumerate applies TargetProductID and
        /// TargetOEMVersionID when it chooses devices and TargetUnitID after querying them. Every
        /// command method and timer1_Tick re-checks all three against the chosen ConnectedDevices
        /// entry before touching the device.
        /// </summary>
        private int _TargetProductID = -1;
        private int _TargetUnitID = -1;
        private int _TargetOEMVersionID = -1;
        private bool _AutoEnumerate = true;
        private bool _Enabled = true;
        /// <summary>
        /// Builds the timer and starts polling. _AutoEnumerate still holds its initial true because
        /// field initializers run before this body, so construction always runs a first Enumerate.
        /// ConnectedDevices is null on entry, so that run counts as a first enumeration and raises
        /// no DevicePlug unless IsPluginEnum is already set.
        /// </summary>
        public Xk16_8_4_()
        {
            InitializeComponent();
            timer1.Enabled = true;
            if (AutoEnumerate)
            {
                Enumerate();
            }
            // HandlePIEHidError fills these in for the unit it removes.
            removeddevice.PieHandle = -1;
            removeddevice.Pid = -1;
            removeddevice.UnitID = -1;
            removeddevice.OEMVersion = -1;

        }
        /// <summary>
        /// Error callback that Enumerate registers on each kept device through SetErrorCallback.
        /// Only error 307 is acted on. The device is matched to its ConnectedDevices entry, its
        /// identity is copied into the static removeddevice, the entry is dropped, and
        /// disconnecteddevice is raised so that timer1_Tick fires DeviceUnplug on its next tick
        /// rather than inside this callback. Any other error code returns without changing
        /// anything.
        /// </summary>
        public void HandlePIEHidError(PIEDevice sourceDevice, int error)
        {
            //see if disconnect
            if (error == 307)
            {
                // These two fields are written before the lookups below, so they change even when
                // a lookup fails and the method returns without setting disconnecteddevice. UnitID
                // and PieHandle are written only once the entry is found.
                removeddevice.Pid = sourceDevice.Pid;
                removeddevice.OEMVersion = sourceDevice.Version;
                if ((ConnectedDevices != null) && (ConnectedDevices.Count() > 0))
                {
                    int DeviceIndex = -1;
                    // A PieHandle is a position in the static devices array, so the source device
                    // is found by reference and its index becomes the handle to look for. If the
                    // device is not in the current array, for example because a later Enumerate
                    // replaced the array, the method returns without raising the flag.
                    for (int i = 0; i < devices.Count(); i++)
                    {
                        if (devices[i] == sourceDevice)
                        {
                            DeviceIndex = i;
                            break;
                        }
                    }
                    int ConnectedDeviceIndex = -1;
                    if (DeviceIndex != -1)
                    {
                        for (int i = 0; i < ConnectedDevices.Count(); i++)
                        {
                            if (DeviceIndex == ConnectedDevices[i].PieHandle)
                            {
                                ConnectedDeviceIndex = i;
                                break;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                    if (ConnectedDeviceIndex != -1)
                    {
                        removeddevice.UnitID = ConnectedDevices[ConnectedDeviceIndex].UnitID;
                        removeddevice.PieHandle = DeviceIndex;
                        // The entry is first marked -1 in every identity field so the compaction
                        // pass below can recognise and skip it.
                        ConnectedDevices[ConnectedDeviceIndex].PieHandle = -1;
                        ConnectedDevices[ConnectedDeviceIndex].Pid = -1;
                        ConnectedDevices[ConnectedDeviceIndex].UnitID = -1;
                        ConnectedDevices[ConnectedDeviceIndex].OEMVersion = -1;
                    }
                    else
                    {
                        return;
                    }
                    // Rebuilds ConnectedDevices from the entries that still have a handle.
                    // Example: entries with handles 0, 2 and 3, where handle 2 was removed, become
                    // a two-entry array holding handles 0 and 3. Every index after the removed one
                    // drops by one, so a ConnectedDeviceIndex a caller kept can now name a
                    // different device.
                    List<VALID_DEVICES> temp = new List<VALID_DEVICES>();

                    for (int i = 0; i < ConnectedDevices.Count(); i++)
                    {
                        if (ConnectedDevices[i].PieHandle != -1)
                        {
                            temp.Add(ConnectedDevices[i]);
                        }
                    }
                    // Array.Resize keeps the leading elements, and the loop then overwrites all of
                    // them from temp, so the result has no gaps. When the last device goes, the
                    // array has length zero rather than null.
                    Array.Resize(ref ConnectedDevices, temp.Count());
                    for (int i = 0; i < temp.Count(); i++)
                    {
                        ConnectedDevices[i] = temp[i];
                    }
                    // Static flag that timer1_Tick reads and clears when it raises DeviceUnplug
                    // from removeddevice. A second removal before the next tick overwrites
                    // removeddevice, so only the later removal is reported.
                    disconnecteddevice = true;
                }
            }
        }
        /// <summary>
        /// Rebuilds the device list from scratch. It closes every interface held by the current
        /// list, enumerates anew, opens the accepted PIDs, asks each for its settings report to
        /// learn unit ID, firmware version and lock state, drops those failing TargetUnitID, and
        /// raises DevicePlug for each entry not matched in the previous list. The constructor,
        /// every target setter and MessageSnooper call it. PieHandle values from before the call
        /// refer to the old devices array and no longer apply afterwards.
        /// </summary>
        public void Enumerate()
        {
            List<int> locs = new List<int>();
            VALID_DEVICES[] prevconnected = null;
            bool firstenum = false;
            // The previous list is copied field by field so plug detection at the end can compare
            // against it. Entries already marked -1 are copied as all -1 and therefore never match
            // a live device.
            if ((ConnectedDevices != null) && (ConnectedDevices.Count() > 0))
            {
                prevconnected = new VALID_DEVICES[ConnectedDevices.Count()];
                Array.Resize(ref prevconnected, ConnectedDevices.Count());
                for (int i = 0; i < ConnectedDevices.Count(); i++)
                {
                    if (ConnectedDevices[i].PieHandle != -1)
                    {
                        prevconnected[i].PieHandle = ConnectedDevices[i].PieHandle;
                        prevconnected[i].Pid = ConnectedDevices[i].Pid;
                        prevconnected[i].UnitID = ConnectedDevices[i].UnitID;
                        prevconnected[i].OEMVersion = ConnectedDevices[i].OEMVersion;
                        // Each live interface is closed here; kept devices are opened again
                        // through SetupInterface on the new PIEDevice objects below.
                        devices[prevconnected[i].PieHandle].CloseInterface();
                    }
                    else
                    {
                        prevconnected[i].PieHandle = -1;
                        prevconnected[i].Pid = -1;
                        prevconnected[i].UnitID = -1;
                        prevconnected[i].OEMVersion = -1;
                    }
                }
            }
            else
            {
                // firstenum is true only when the list was null or empty on entry. In that case
                // DevicePlug is raised only if IsPluginEnum marks this as a plug-in triggered
                // call.
                firstenum = true;
            }
            // Cleared before enumerating, so if no device exists or none passes the filters the
            // list ends as null, and timer1_Tick and every command method then do nothing.
            ConnectedDevices = null;
            devices = PIEDevice.EnumeratePIE();
            if (devices.Length == 0)
            {
                return;
            }
            for (int i = 0; i < devices.Length; i++)
            {
                // Only entries with usage page 0xc and a nonzero WriteLength are candidates, since
                // the query below writes an output report to each one.
                if ((devices[i].HidUsagePage == 0xc) && (devices[i].WriteLength > 0))
                {
                    if ((_TargetProductID == -1) || (_TargetProductID == devices[i].Pid))
                    {
                        // Set before the OEM version filter, so a device with the awaited PID ends
                        // MessageSnooper's retry loop even when TargetOEMVersionID then rejects
                        // it. Nothing here clears the flag; MessageSnooper clears it before its
                        // loop.
                        if (expectedPID == devices[i].Pid)
                        {
                            EnumerationSuccess = true;
                        }
                        if ((_TargetOEMVersionID == -1) || (_TargetOEMVersionID == devices[i].Version))
                        {

                            // Six PIDs are opened and queued for the settings query. 1050, 1128
                            // and 1131 are matched but left unopened, and any other PID falls
                            // through the switch, so none of those reach ConnectedDevices.
                            switch (devices[i].Pid)
                            {
                                case 1049: //XKC
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }
                                case 1050: //XKC-J
                                    {


                                        break;
                                    }
                                case 1051: //XKC-P
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }
                                case 1127:  //XKC Rev. 2
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }  
                                case 1128: //XKC-J Rev. 2
                                    {

                                        break;
                                    }
                                case 1129: //XKC-P Rev. 2
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }
                                case 1130: //XKC-DS Rev. 2
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }  
                                case 1131: //XKC-LP Rev. 2
                                    {

                                        break;
                                    }
                                case 1132: //XKC-JS Rev. 2
                                    {
                                        locs.Add(i);
										devices[i].SetupInterface();
                                        devices[i].suppressDuplicateReports = false;
                                        break;
                                    }
                            }
                        }
                    }
                }
            }

            // Parallel lists filled in step, so index j in each describes the same device; the
            // build loop below depends on that.
            List<int> piehandles = new List<int>();
            List<int> uids = new List<int>();
            List<int> firmwareversions = new List<int>();
            List<bool> lockstates = new List<bool>();
            if (locs.Count > 0)
            {
                for (int j = 0; j < locs.Count(); j++)
                {
                    int uid = -1;
                    int firmwareversion = -1;
                    bool islocked = false;

                    int i = locs[j];
                    byte[] outputreport = new byte[devices[i].WriteLength];
                    for (int j1 = 0; j1 < devices[i].WriteLength; j1++)
                    {
                        outputreport[j1] = 0;
                    }
                    outputreport[0] = 0;
                    outputreport[1] = 214; //ask for settings collection 3
                    int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    // Retries while WriteData returns PIEDEVICE_NOT_CONNECTED, with no limit on
                    // attempts. Any other result, success or another error, ends the loop and is
                    // not checked. Every command method below uses this same write loop.
                    while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    {
                        resultcode = devices[i].WriteData(outputreport);
                    }
                        #region Asynchronous set feature report get response
                        byte[] inputreport = null;
                        int time = 0;
                        inputreport = new byte[80];
                        inputreport[1] = 0;
                        int gotreport = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                        // Waits for the reply to command 214, which is recognised by 214 echoed in
                        // byte 2. Each BlockingReadData call gets 100 as its timeout argument. The
                        // budget grows by 1 for every other report and by 100 for
                        // INTERFACE_CLAIMED, and the loop quits once it passes 1000, that is after
                        // about 1000 unrelated reports or 11 claimed results. Any other error code
                        // ends the loop at once.
                        gotreport = devices[i].BlockingReadData(ref inputreport, 100);
                        while (((gotreport == (int)PIEDevice.ErrorCodes.NO_ERROR) && (inputreport[2] != 214)) || (gotreport == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED))
                        {
                            if (gotreport == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
                            {
                                time = time + 99;
                            }
                            time++;
                            if (time > 1000)
                            {
                                break;
                            }
                            gotreport = devices[i].BlockingReadData(ref inputreport, 100);
                        }
                        // Parsed whether or not the loop saw the 214 reply, so after a timeout or
                        // read error these bytes come from the last report read. Byte 1 is the
                        // unit ID and byte 11 the firmware version.
                        uid = inputreport[1];
                        firmwareversion = inputreport[11];
                        // The high nibble of the last byte within ReadLength gives the lock state.
                        // 0xF3 means locked and 0x05 means unlocked; any other nibble, such as
                        // 0x35, leaves islocked at its false default.
                        if ((inputreport[devices[i].ReadLength - 1] & 0xf0) == 0xf0)
                        {
                            islocked = true;
                        }
                        else if ((inputreport[devices[i].ReadLength - 1] & 0xf0) == 0x0)
                        {
                            islocked = false;
                        }

                        // Devices whose unit ID misses TargetUnitID are closed and dropped here.
                        // The unit ID is known only after the query, so this filter has to come
                        // after the device is opened.
                        if (((_TargetUnitID == -1) || (_TargetUnitID == uid)))
                        {
                            piehandles.Add(locs[j]);
                            uids.Add(uid);
                            firmwareversions.Add(firmwareversion);
                            lockstates.Add(islocked);
                        }
                        else
                        {
                            devices[i].CloseInterface();
                        }
                        
                    #endregion
                }
            }
            // ConnectedDevices is built in the order the kept devices appear in devices, not in
            // plug order, so indices can change from one enumeration to the next.
            if (piehandles.Count() > 0)
            {
                ConnectedDevices = new VALID_DEVICES[piehandles.Count()];
                for (int j = 0; j < piehandles.Count(); j++)
                {
                    ConnectedDevices[j].PieHandle = piehandles[j];
                    ConnectedDevices[j].Pid = devices[piehandles[j]].Pid;

                    int Verstemp = devices[piehandles[j]].Version;
                    if (Verstemp < 0)
                    {
                        // Maps a negative Version into 16-bit range: -1 becomes 65535 and -32768
                        // becomes 32768. This keeps OEMVersion in 0..65535, the range
                        // TargetOEMVersionID is clamped to.
                        Verstemp = 0x10000 + Verstemp;
                    }
                    ConnectedDevices[j].OEMVersion = Verstemp;
                    ConnectedDevices[j].ReadLength = devices[piehandles[j]].ReadLength;
                    ConnectedDevices[j].WriteLength = devices[piehandles[j]].WriteLength;
                    ConnectedDevices[j].ProductString = devices[piehandles[j]].ProductString;
                    // lastdata starts all zero, so any button already held in the first report
                    // read for this entry is reported by timer1_Tick as a press.
                    ConnectedDevices[j].lastdata = new byte[ConnectedDevices[j].ReadLength];
                    for (int k = 0; k < ConnectedDevices[j].ReadLength; k++)
                    {
                        ConnectedDevices[j].lastdata[k] = 0x0;
                    }
                    ConnectedDevices[j].UnitID = uids[j];
                    ConnectedDevices[j].FirmwareVersion = firmwareversions[j];
                    ConnectedDevices[j].IsDeviceLock = lockstates[j];
                    // Registering this instance as the error handler is what routes a device's
                    // errors, and so its disconnect, into HandlePIEHidError.
                    devices[ConnectedDevices[j].PieHandle].SetErrorCallback(this);

                }

                // DevicePlug is raised only on a re-enumeration or a plug-in triggered call, never
                // on a plain first enumeration. IsPluginEnum is cleared only here, so it stays set
                // when a plug-in call found no device.
                if ((firstenum == false) || (IsPluginEnum))
                {
                    IsPluginEnum = false;
                    for (int j = 0; j < piehandles.Count(); j++)
                    {
                        int PID = ConnectedDevices[j].Pid;
                        int UID = ConnectedDevices[j].UnitID;
                        int OEMVersionID = ConnectedDevices[j].OEMVersion;
                        int PIEHandle = ConnectedDevices[j].PieHandle;
                        bool wasconnected = false;

                        if (prevconnected != null)
                        {
                            for (int k = 0; k < prevconnected.Count(); k++)
                            {
                                // An entry counts as already connected only if PID, unit ID, OEM
                                // version and handle all match one previous entry. Handles are
                                // positions in the new devices array, so a device that kept its
                                // identity but moved position is reported as plugged again.
                                if ((PID == prevconnected[k].Pid) && (UID == prevconnected[k].UnitID) && (OEMVersionID == prevconnected[k].OEMVersion) && (PIEHandle == prevconnected[k].PieHandle))
                                {
                                    wasconnected = true;
                                    break;
                                }
                            }
                        }
                        if (wasconnected == false)
                        {
                            XKeyPlugEventArgs tempevent = new XKeyPlugEventArgs();
                            tempevent.PID = PID;
                            tempevent.UID = UID;
                            tempevent.OEMVersionID = OEMVersionID;
                            tempevent.PIEHandle = PIEHandle;
                            OnDevicePlug(tempevent);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clamps UID to 0..255, applies the common guards, sends command 0xbd with the new ID in
        /// byte 2, and updates the cached UnitID. Example: UID 300 sends 255 and -4 sends 0. When
        /// TargetUnitID is set, a changed unit ID makes later calls on this entry fail the unit
        /// guard.
        /// </summary>
        public void SetDeviceUID(int ConnectedDeviceIndex, int UID)
        {
            if (UID > 255)
            {
                UID = 255;
            }
            if (UID < 0)
            {
                UID = 0;
            }
            if (ConnectedDevices != null)
            {
                // Common guard in every command method: the call does nothing when the list is
                // empty or the index is outside 0..Count-1. The outer null check skips a null
                // list, so calls made before any device is found return silently.
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                // Each target filter rejects the entry only when it is set (not -1) and differs.
                // The checks read the cached values in ConnectedDevices, not the device itself.
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                // PieHandle indexes the static devices array; -1 marks an entry HandlePIEHidError
                // has cleared, although its compaction normally removes such entries.
                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xbd; //set unit id

                outputreport[2] = (byte)UID;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
                // Cached only on NO_ERROR; any other code leaves UnitID as it was. timer1_Tick
                // also overwrites UnitID from byte 1 of each input report.
                if (resultcode == (int)PIEDevice.ErrorCodes.NO_ERROR)
                {
                    ConnectedDevices[ConnectedDeviceIndex].UnitID = UID;
                }
            }
        }
        /// <summary>
        /// Clamps OEMID to 0..65535 and applies the common guards. Command 0xc3 is sent only when
        /// the entry's FirmwareVersion is above 5; with firmware 5 or below the call does nothing.
        /// With Reboot set, it then sends 0xee whatever the first write returned.
        /// </summary>
        public void SetOEMVersionID(int ConnectedDeviceIndex, int OEMID, bool Reboot)
        {
            if (OEMID > 65535)
            {
                OEMID = 65535;
            }
            if (OEMID < 0)
            {
                OEMID = 0;
            }
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int PIEHandle = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (PIEHandle == -1)
                {
                    return;
                }
                if (ConnectedDevices[ConnectedDeviceIndex].FirmwareVersion > 5)
                {
                    byte[] outputreport = new byte[devices[PIEHandle].WriteLength];
                    for (int i = 0; i < devices[PIEHandle].WriteLength; i++)
                    {
                        outputreport[i] = 0;
                    }
                    outputreport[0] = 0;
                    outputreport[1] = 0xc3; //set OEMVersionID
                    // Example: OEMID 4660 (0x1234) gives byte 2 = 0x34 and byte 3 = 0x12.
                    outputreport[2] = (byte)OEMID; //OEM Version ID, low byte first
                    outputreport[3] = (byte)(OEMID >> 8);
                    int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                    while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                    {
                        resultcode = devices[PIEHandle].WriteData(outputreport);

                    }
                    if (resultcode == (int)PIEDevice.ErrorCodes.NO_ERROR)
                    {
                        // If TargetOEMVersionID is set, it must equal this new value for later
                        // calls on this entry to pass the guards.
                        ConnectedDevices[ConnectedDeviceIndex].OEMVersion = OEMID;
                    }

                    if (Reboot)
                    {
                        // Reuses the same buffer. Bytes 2 and 3 are cleared again because they
                        // still hold the OEM ID, and bytes 4 onward are already zero.
                        outputreport[0] = 0;
                        outputreport[1] = 0xee; //reset c03
                        outputreport[2] = 0; //no reason, transmit zero
                        outputreport[3] = 0;
                        resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                        while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        {
                            resultcode = devices[PIEHandle].WriteData(outputreport);

                        }

                    }
                }
            }

        }
        /// <summary>
        /// Sends command 0xb3 with LED index 7. State 1, 0 and 2 give on, off and blink; any other
        /// State leaves byte 3 at its zero fill, which is the same report as off.
        /// </summary>
        public void SetRedIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb3; //set RGB LED
                outputreport[2] = 7;//Set the red indicator
                
                if (State == 1)
                {
                    outputreport[3] = 1;//turn on red LED
                }
                else if (State == 0)
                {
                    outputreport[3] = 0;//turn off red LED
                }
                else if (State == 2)
                {
                    outputreport[3] = 2;//blink red LED
                }
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }

            }
        }
        /// <summary>
        /// Same report as SetRedIndicator but with LED index 6. A State outside 0..2 likewise sends
        /// the off value 0.
        /// </summary>
        public void SetGreenIndicator(int ConnectedDeviceIndex, int State)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb3; //set RGB LED
                outputreport[2] = 6;//Set the green indicator

                if (State == 1)
                {
                    outputreport[3] = 1;//Turn on green LED
                }
                else if (State == 0)
                {
                    outputreport[3] = 0;//Turn off green LED
                }
                else if (State == 2)
                {
                    outputreport[3] = 2;//Blink green LED
                }
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);
                }
               
            }
        }
        /// <summary>
        /// Maps a 1-based ButtonID to the device's backlight index and sends command 0xb5 with that
        /// index and State. Both values are range-checked only after the guards; an out-of-range
        /// ButtonID or a State outside 0..2 sends nothing.
        /// </summary>
        public void SetBacklightLED(int ConnectedDeviceIndex, int ButtonID, int State)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                // The IDs fall into three runs with gaps: 1..6 map to 0..5 (ButtonID - 1), 7..12
                // to 8..13 (ButtonID + 1) and 13..16 to 16..19 (ButtonID + 3). Example: ButtonID 9
                // gives 10. Other IDs keep -1, but the range check below rejects them before the
                // cast.
                int backlightID = -1;
                switch (ButtonID)
                {
                    case 1: backlightID = 0; break;
                    case 2: backlightID = 1; break;
                    case 3: backlightID = 2; break;
                    case 4: backlightID = 3; break;
                    case 5: backlightID = 4; break;
                    case 6: backlightID = 5; break;

                    case 7: backlightID = 8; break;
                    case 8: backlightID = 9; break;
                    case 9: backlightID = 10; break;
                    case 10: backlightID = 11; break;
                    case 11: backlightID = 12; break;
                    case 12: backlightID = 13; break;

                    case 13: backlightID = 16; break;
                    case 14: backlightID = 17; break;
                    case 15: backlightID = 18; break;
                    case 16: backlightID = 19; break;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                // Byte 0 stays at its zero fill here rather than being set explicitly as in the
                // other methods.
                if ((State >= 0) && (State <= 2))
                {
                    if ((ButtonID >= 1) && (ButtonID <= 16))
                    {
                        outputreport[1] = 0xb5; //set backlight state
                        outputreport[2] = (byte)backlightID; //backlight ID to set
                        outputreport[3] = (byte)State; //backlight state 
                        int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                        while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                        {
                            resultcode = devices[i].WriteData(outputreport);

                        }

                    }
                }
            }

        }
        /// <summary>
        /// Sends command 0xbb with Bank1Intensity in byte 2. No range check is made, and in the
        /// default unchecked context the cast keeps the low 8 bits, so 300 sends 44 and -1 sends
        /// 255.
        /// </summary>
        public void SetBacklightIntensity(int ConnectedDeviceIndex, int Bank1Intensity)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xbb; //set backlight intensity
                outputreport[2] = (byte)Bank1Intensity;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }

            }
        }
        /// <summary>
        /// Sends command 0xb4 with Frequency in byte 2. The byte cast works as in
        /// SetBacklightIntensity, and there is no range check.
        /// </summary>
        public void SetFlashFrequency(int ConnectedDeviceIndex, int Frequency)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb4;//set frequency
                outputreport[2] = (byte)Frequency;//flash frequency
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);
                }

            }
        }
        /// <summary>
        /// Sends command 0xc7. Nothing is read back or cached, so the caller learns nothing about
        /// success.
        /// </summary>
        public void SaveBacklightState(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xc7; //save backlight State to flash
                outputreport[2] = 1;//magic number to validate
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }

            }
        }
        /// <summary>
        /// Sends command 0xb1 and returns without reading. Input reports flagged as generated, with
        /// byte 2 equal to 2 or 3, surface later through timer1_Tick as GenerateReportData.
        /// </summary>
        public void GenerateReport(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb1; //Generate input report
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        /// <summary>
        /// Sends command 0xc0 with the four key bytes in bytes 2..5. Each key byte must lie in
        /// 1..254; otherwise a warning box is shown and nothing is sent. GetSecurityKey later
        /// checks a device against four such bytes.
        /// </summary>
        public void SetSecurityKey(int ConnectedDeviceIndex, byte K0, byte K1, byte K2, byte K3)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }
                if ((K0 < 1) || (K0 > 254) || (K1 < 1) || (K1 > 254) || (K2 < 1) || (K2 > 254) || (K3 < 1) || (K3 > 254))
                {
                    // MessageBox.Show blocks until the box is dismissed. The temporary TopMost
                    // form is passed as its owner so the box appears above other windows, and the
                    // form is disposed right after.
                    Form testform = new Form();
                    testform.TopMost = true;
                    testform.TopLevel = true;
                    MessageBox.Show(testform, "The 4 entered K bytes must be between 1 and 254", "Out Of Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    testform.Dispose();
                    return;
                }
                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = (byte)0xc0;//set security key
                outputreport[2] = (byte)K0;
                outputreport[3] = (byte)K1;
                outputreport[4] = (byte)K2;
                outputreport[5] = (byte)K3;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        /// <summary>
        /// Draws random bytes until one falls in 1..253, so every challenge value in that range is
        /// equally likely; 0, 254 and 255 are drawn again. Each draw is accepted with probability
        /// 253/256, so the loop nearly always ends on the first pass.
        /// </summary>
        private static int NextChallenge(RandomNumberGenerator rnd)
        {
            byte[] buffer = new byte[1];
            do
            {
                rnd.GetBytes(buffer);
            } while ((buffer[0] < 1) || (buffer[0] > 253));
            return buffer[0];
        }
        /// <summary>
        /// Challenge check. Four random challenges go to the device with command 0xc1,
        /// PIEDevice.DongleCheck2 computes the expected answers locally from the given K bytes, and
        /// the method returns true only if the device's 0xc1 reply carries exactly those four
        /// answers in bytes 3..6. A guard failure, timeout, read error or mismatch returns false.
        /// While it waits, it also handles ordinary input reports for this entry and raises the
        /// same events timer1_Tick would.
        /// </summary>
        public bool GetSecurityKey(int ConnectedDeviceIndex, byte K0, byte K1, byte K2, byte K3)
        {
            bool success = false;
            if (ConnectedDevices != null)
            {
                // Unlike the void methods, this one reports a failed guard as false. A null list
                // also yields false through success's initial value.
                if ((ConnectedDevices.Count() > 0))
                {
                    if ((ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return false;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return false;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return false;
                }
                RandomNumberGenerator rnd = RandomNumberGenerator.Create();
                int rchal = NextChallenge(rnd);
                int gchal = NextChallenge(rnd);
                int bchal = NextChallenge(rnd);
                int wchal = NextChallenge(rnd);
                int respr, respg, respb, respw;
                // The expected answers are computed before anything is sent. The K bytes are not
                // range-checked here as they are in SetSecurityKey.
                PIEDevice.DongleCheck2(K0, K1, K2, K3, rchal, gchal, bchal, wchal, out respr, out respg, out respb, out respw);

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return false;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = (byte)0xc1;//get security key
                // The four challenges go out in bytes 2..5 in this order, and their answers are
                // compared in the same order in bytes 3..6 of the reply.
                outputreport[2] = (byte)rchal;
                outputreport[3] = (byte)gchal;
                outputreport[4] = (byte)bchal;
                outputreport[5] = (byte)wchal;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
                #region Asynchronous get security key
                // Same wait as in Enumerate, keyed on 0xc1 in byte 2, with the same budget: +1 per
                // unrelated report and +100 per INTERFACE_CLAIMED, stopping past 1000 or on any
                // other error. The buffer here is 100 bytes against 80 in Enumerate.
                byte[] inputreport = new byte[100];
                int time = 0;
                int gotreport = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                gotreport = devices[i].BlockingReadData(ref inputreport, 100);
                while (((gotreport == (int)PIEDevice.ErrorCodes.NO_ERROR) && (inputreport[2] != 0xc1)) || (gotreport == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED))
                {
                    if (gotreport == (int)PIEDevice.ErrorCodes.NO_ERROR)
                    {
                        // Reports with byte 2 in 0..3 are ordinary input and are handled as in
                        // timer1_Tick, including the lastdata update, so the tick does not report
                        // the same transitions again. Reports with other byte 2 values are skipped
                        // without any event.
                        if ((inputreport[2] == 0) || (inputreport[2] == 1) || (inputreport[2] == 2) || (inputreport[2] == 3))
                        {
                            bool BitState = false;
                            if ((inputreport[2] == 2) || (inputreport[2] == 3))
                            {
                                BitState = true;
                            }
                            // Index is the caller's ConnectedDeviceIndex, so every event raised
                            // here is attributed to that entry. The timestamp is big-endian in
                            // bytes 7..10: bytes 00 01 02 03 give 66051.
                            int Index = ConnectedDeviceIndex;
                            //Cant use devices[i].Timestamp because it is not known what device sent the timestamp
                            long timestamp = (inputreport[7] * 0x1000000L) + (inputreport[8] * 0x10000) + (inputreport[9] * 0x100) + (inputreport[10]);
                            ConnectedDevices[Index].UnitID = inputreport[1];

                            // A change of byte 2 to 0 or 1 (bit 1 clear) raises ButtonChange with
                            // CID 1017 and PressState taken from bit 0. A change to 2 or 3 raises
                            // no 1017 event, only the generated-data event below.
                            if (inputreport[2] != ConnectedDevices[Index].lastdata[2])
                            {
                                byte tempval;
                                tempval = (byte)((inputreport[2] & 0x2));
                                if (tempval == 0)
                                {
                                    bool flag = true;
                                    byte tempval2;
                                    tempval2 = (byte)((inputreport[2] & 0x1));
                                    if (tempval2 == 0)
                                    {
                                        flag = false;
                                    }
                                    int corPID = ConnectedDevices[Index].Pid;
                                    int corOEM = ConnectedDevices[Index].OEMVersion;
                                    int corUID = ConnectedDevices[Index].UnitID;
                                    int corBID = 1017;

                                    bool isAlt = false;
                                    bool isControl = false;
                                    bool isShift = false;

                                    // Modifier flags come from Control.ModifierKeys, the keyboard
                                    // state when the report is processed, not when the device sent
                                    // it.
                                    if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                    if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                    XKeyEventArgs tempevent = new XKeyEventArgs(isAlt, isControl, isShift);
                                    tempevent.PID = corPID;
                                    tempevent.OEMVersionID = corOEM;
                                    tempevent.UID = corUID;
                                    tempevent.CID = corBID;
                                    tempevent.PIEHandle = ConnectedDevices[Index].PieHandle;
                                    tempevent.PressState = flag;
                                    tempevent.GeneratedData = BitState;
                                    tempevent.TimeStamp = timestamp;
                                    tempevent.ButtonStates = GetButtonStates(inputreport, Index);
                                    if (ButtonChange != null)
                                    {
                                        ButtonChange(tempevent);
                                    }
                                }
                            }

                            // Generated reports raise GenerateReportData with CID 0 and PressState
                            // false, in addition to any button events from the scan below.
                            if (BitState)
                            {
                                bool isAlt = false;
                                bool isControl = false;
                                bool isShift = false;
                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                XKeyEventArgs tempevent = new XKeyEventArgs(isAlt, isControl, isShift);
                                tempevent.PID = ConnectedDevices[Index].Pid;
                                tempevent.OEMVersionID = ConnectedDevices[Index].OEMVersion;
                                tempevent.UID = ConnectedDevices[Index].UnitID;
                                tempevent.CID = 0;
                                tempevent.PIEHandle = ConnectedDevices[Index].PieHandle;
                                tempevent.PressState = false;
                                tempevent.GeneratedData = BitState;
                                tempevent.TimeStamp = timestamp;
                                tempevent.ButtonStates = GetButtonStates(inputreport, Index);
                                if (GenerateReportData != null)
                                {
                                    GenerateReportData(tempevent);
                                }
                            }

                            // Scans bytes 3..6 (y) bit by bit (x) against lastdata. A press or a
                            // release raises ButtonChange, while a held bit (state 2) raises
                            // nothing. Bits 4..7 of each byte still raise events, with CID left at
                            // 0 because the switch has no case for them.
                            int maxy = 4, maxx = 8;
                            for (int y = 0; y < maxy; y++)
                            {
                                for (int x = 0; x < maxx; x++)
                                {
                                    int Bitmask = (int)Math.Pow(2, x);
                                    int OffsetBitNumber = (maxx * y) + x;
                                    byte Bitstate = (byte)(inputreport[y + 3] & Bitmask);
                                    byte lastBitstate = (byte)(ConnectedDevices[Index].lastdata[y + 3] & Bitmask);
                                    int stateevent = 0; //0 means none, 1 means pressed, 2 means repeat, and 3 means release
                                    if ((Bitstate != 0) && (lastBitstate == 0))
                                    {
                                        stateevent = 1;
                                    }
                                    else if ((Bitstate != 0) && (lastBitstate != 0))
                                    {
                                        stateevent = 2;
                                    }
                                    else if ((Bitstate == 0) && (lastBitstate != 0))
                                    {
                                        stateevent = 3;
                                    }

                                    int corPID = ConnectedDevices[Index].Pid;
                                    int corOEM = ConnectedDevices[Index].OEMVersion;
                                    int corUID = ConnectedDevices[Index].UnitID;
                                    int corBID = 0;
                                    if (stateevent == 1) //down button
                                    {
                                        // CID is 1001 + 4x + y for bits 0..3 of byte y + 3: offset
                                        // 10 (byte 4, bit 2) gives 1001 + 8 + 1 = 1010. The same
                                        // CID minus 1001 is the slot GetButtonStates uses.
                                        switch (OffsetBitNumber)
                                        {
                                            case 0:
                                                corBID = 1001;
                                                break;
                                            case 1:
                                                corBID = 1005;
                                                break;
                                            case 2:
                                                corBID = 1009;
                                                break;
                                            case 3:
                                                corBID = 1013;
                                                break;

                                            case 8:
                                                corBID = 1002;
                                                break;
                                            case 9:
                                                corBID = 1006;
                                                break;
                                            case 10:
                                                corBID = 1010;
                                                break;
                                            case 11:
                                                corBID = 1014;
                                                break;

                                            case 16:
                                                corBID = 1003;
                                                break;
                                            case 17:
                                                corBID = 1007;
                                                break;
                                            case 18:
                                                corBID = 1011;
                                                break;
                                            case 19:
                                                corBID = 1015;
                                                break;

                                            case 24:
                                                corBID = 1004;
                                                break;
                                            case 25:
                                                corBID = 1008;
                                                break;
                                            case 26:
                                                corBID = 1012;
                                                break;
                                            case 27:
                                                corBID = 1016;
                                                break;
                                        }
                                        bool isAlt = false;
                                        bool isControl = false;
                                        bool isShift = false;

                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                        XKeyEventArgs tempevent = new XKeyEventArgs(isAlt, isControl, isShift);
                                        tempevent.PID = corPID;
                                        tempevent.OEMVersionID = corOEM;
                                        tempevent.UID = corUID;
                                        tempevent.CID = corBID;
                                        tempevent.PIEHandle = ConnectedDevices[Index].PieHandle;
                                        tempevent.PressState = true;
                                        tempevent.GeneratedData = BitState;
                                        tempevent.TimeStamp = timestamp;
                                        tempevent.ButtonStates = GetButtonStates(inputreport, Index);
                                        if (ButtonChange != null)
                                        {
                                            ButtonChange(tempevent);
                                        }
                                    }
                                    else if (stateevent == 3)
                                    {
                                        // Release uses the same CID table as the press branch, so
                                        // a press and its release carry the same CID.
                                        switch (OffsetBitNumber)
                                        {
                                            case 0:
                                                corBID = 1001;
                                                break;
                                            case 1:
                                                corBID = 1005;
                                                break;
                                            case 2:
                                                corBID = 1009;
                                                break;
                                            case 3:
                                                corBID = 1013;
                                                break;

                                            case 8:
                                                corBID = 1002;
                                                break;
                                            case 9:
                                                corBID = 1006;
                                                break;
                                            case 10:
                                                corBID = 1010;
                                                break;
                                            case 11:
                                                corBID = 1014;
                                                break;

                                            case 16:
                                                corBID = 1003;
                                                break;
                                            case 17:
                                                corBID = 1007;
                                                break;
                                            case 18:
                                                corBID = 1011;
                                                break;
                                            case 19:
                                                corBID = 1015;
                                                break;

                                            case 24:
                                                corBID = 1004;
                                                break;
                                            case 25:
                                                corBID = 1008;
                                                break;
                                            case 26:
                                                corBID = 1012;
                                                break;
                                            case 27:
                                                corBID = 1016;
                                                break;
                                        }
                                        bool isAlt = false;
                                        bool isControl = false;
                                        bool isShift = false;

                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                        XKeyEventArgs tempevent = new XKeyEventArgs(isAlt, isControl, isShift);

                                        tempevent.PID = corPID;
                                        tempevent.OEMVersionID = corOEM;
                                        tempevent.UID = corUID;
                                        tempevent.CID = corBID;
                                        tempevent.PIEHandle = ConnectedDevices[Index].PieHandle;
                                        tempevent.PressState = false;
                                        tempevent.GeneratedData = BitState;
                                        tempevent.TimeStamp = timestamp;
                                        tempevent.ButtonStates = GetButtonStates(inputreport, Index);
                                        if (ButtonChange != null)
                                        {
                                            ButtonChange(tempevent);
                                        }
                                    }

                                }
                            }
                            // lastdata is copied only after every event for this report has been
                            // raised, because the scan and GetButtonStates both compare against
                            // the previous report. Copying earlier would make new and released
                            // bits look unchanged. ReadLength bytes are copied.
                            for (int y = 0; y < devices[i].ReadLength; y++)
                            {
                                ConnectedDevices[Index].lastdata[y] = inputreport[y];
                            }
                            // UnitID is taken from byte 1 again after the events; the events above
                            // used the value set at the start of this report.
                            ConnectedDevices[Index].UnitID = inputreport[1];
                        }
                    }
                    // Budget bookkeeping runs on every pass, including passes that handled an
                    // ordinary report.
                    if (gotreport == (int)PIEDevice.ErrorCodes.INTERFACE_CLAIMED)
                    {
                        time = time + 99;
                    }
                    time++;
                    if (time > 1000)
                    {
                        break;
                    }
                    gotreport = devices[i].BlockingReadData(ref inputreport, 100);
                }
                // Only a successful read whose byte 2 is 0xc1 is compared; after a timeout or
                // error, success stays false. All four bytes 3..6 must match, and a single
                // mismatch gives false.
                if ((gotreport == (int)PIEDevice.ErrorCodes.NO_ERROR) && (inputreport[2] == 0xc1))
                {
                    bool failed = false;
                    if (respr != inputreport[3])
                    {
                        failed = true;
                    }
                    if (respg != inputreport[4])
                    {
                        failed = true;
                    }
                    if (respb != inputreport[5])
                    {
                        failed = true;
                    }
                    if (respw != inputreport[6])
                    {
                        failed = true;
                    }
                    if (failed == false)
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                    }
                }
                #endregion
            }
            return success;
        }
        /// <summary>
        /// Sends command 0xb8 with no arguments. Nothing is cached, so this class never knows the
        /// resulting backlight state.
        /// </summary>
        public void ToggleBacklights(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb8; //Toggle all backlights
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }

        /// <summary>
        /// OnOff true sends 0xff in byte 3 and false sends 0; no other value can be sent through
        /// this method.
        /// </summary>
        public void SetAllBlue(int ConnectedDeviceIndex, bool OnOff)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte Temp = 0;
                if (OnOff)
                {
                    Temp = 0xff;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xb6; //Turn all the no colored LEDs on or off(Invalid on XK-80)
                outputreport[2] = 0;//RGB LED index, read as reserved on version 5 and later
                outputreport[3] = Temp;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        /// <summary>
        /// Packs the eight modifier flags into one bitmap byte, bit 0 for LeftCtrl up to bit 7 for
        /// RightGUI, matching the order of the standard HID keyboard modifier byte. It then sends
        /// command 0xc9 with up to six key codes in bytes 4..9, passed through unchanged. Example:
        /// LeftShift and RightAlt give 2 | 64 = 66.
        /// </summary>
        public void SendKeystrokes(int ConnectedDeviceIndex, bool LeftCtrl, bool LeftShift, bool LeftAlt, bool LeftGUI, bool RightCtrl, bool RightShift, bool RightAlt, bool RightGUI, byte Hid1, byte Hid2, byte Hid3, byte Hid4, byte Hid5, byte Hid6)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte modifierkeys = 0;
                if (LeftCtrl)
                {
                    modifierkeys = (byte)(modifierkeys | 1);
                }
                if (LeftShift)
                {
                    modifierkeys = (byte)(modifierkeys | 2);
                }
                if (LeftAlt)
                {
                    modifierkeys = (byte)(modifierkeys | 4);
                }
                if (LeftGUI)
                {
                    modifierkeys = (byte)(modifierkeys | 8);
                }
                if (RightCtrl)
                {
                    modifierkeys = (byte)(modifierkeys | 16);
                }
                if (RightShift)
                {
                    modifierkeys = (byte)(modifierkeys | 32);
                }
                if (RightAlt)
                {
                    modifierkeys = (byte)(modifierkeys | 64);
                }
                if (RightGUI)
                {
                    modifierkeys = (byte)(modifierkeys | 128);
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xc9; //send keystrokes
                outputreport[2] = modifierkeys; //modifier keys 1 is left ctrl
                outputreport[3] = 0x0; //reserved
                outputreport[4] = Hid1; //hid code 1
                outputreport[5] = Hid2; //hid code 2
                outputreport[6] = Hid3; //hid code 3
                outputreport[7] = Hid4; //hid code 4
                outputreport[8] = Hid5; //hid code 5
                outputreport[9] = Hid6; //hid code 6
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }

            }
        }

        /// <summary>
        /// Packs five button flags into bits 0..4 of byte 2 (LeftButton 1, RightButton 2,
        /// CenterButton 4, XButton1 8, XButton2 16) and sends command 0xcb with X in byte 3, Y in
        /// byte 4 and the wheel in byte 6; byte 5 stays zero. Example: LeftButton and XButton2 give
        /// 17.
        /// </summary>
        public void SendMouse(int ConnectedDeviceIndex, bool LeftButton, bool RightButton, bool CenterButton, bool XButton1, bool XButton2, byte MouseX, byte MouseY, byte WheelY)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte Buttons = 0;
                if (LeftButton)
                {
                    Buttons = (byte)(Buttons | 1);
                }
                if (RightButton)
                {
                    Buttons = (byte)(Buttons | 2);
                }
                if (CenterButton)
                {
                    Buttons = (byte)(Buttons | 4);
                }
                if (XButton1)
                {
                    Buttons = (byte)(Buttons | 8);
                }
                if (XButton2)
                {
                    Buttons = (byte)(Buttons | 16);
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xcb; //send mouse
                outputreport[2] = Buttons; //Mouse Buttons
                outputreport[3] = MouseX; //Mouse X
                outputreport[4] = MouseY; //Mouse Y
                outputreport[6] = WheelY; //Mouse Wheel Y

                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        /// <summary>
        /// Packs 32 game buttons into four bytes and sends command 0xCA with the axes and hat.
        /// GameButtons must hold at least 32 entries, since indices 0..31 are read without a length
        /// check. Entry n goes to bit n mod 8 of byte n / 8. Example: entries 0 and 9 true give
        /// Buttons0 = 1 and Buttons1 = 2.
        /// </summary>
        public void SendJoystick(int ConnectedDeviceIndex, byte JoystickX, byte JoystickY, byte JoystickZrot, byte JoystickZ, byte Slider, byte Hat, bool[] GameButtons)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }
                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte Buttons0 = 0;
                byte Buttons1 = 0;
                byte Buttons2 = 0;
                byte Buttons3 = 0;
                if (GameButtons[0])
                {
                    Buttons0 = (byte)(Buttons0 | 1);
                }
                if (GameButtons[1])
                {
                    Buttons0 = (byte)(Buttons0 | 2);
                }
                if (GameButtons[2])
                {
                    Buttons0 = (byte)(Buttons0 | 4);
                }
                if (GameButtons[3])
                {
                    Buttons0 = (byte)(Buttons0 | 8);
                }
                if (GameButtons[4])
                {
                    Buttons0 = (byte)(Buttons0 | 16);
                }
                if (GameButtons[5])
                {
                    Buttons0 = (byte)(Buttons0 | 32);
                }
                if (GameButtons[6])
                {
                    Buttons0 = (byte)(Buttons0 | 64);
                }
                if (GameButtons[7])
                {
                    Buttons0 = (byte)(Buttons0 | 128);
                }
                if (GameButtons[8])
                {
                    Buttons1 = (byte)(Buttons1 | 1);
                }
                if (GameButtons[9])
                {
                    Buttons1 = (byte)(Buttons1 | 2);
                }
                if (GameButtons[10])
                {
                    Buttons1 = (byte)(Buttons1 | 4);
                }
                if (GameButtons[11])
                {
                    Buttons1 = (byte)(Buttons1 | 8);
                }
                if (GameButtons[12])
                {
                    Buttons1 = (byte)(Buttons1 | 16);
                }
                if (GameButtons[13])
                {
                    Buttons1 = (byte)(Buttons1 | 32);
                }
                if (GameButtons[14])
                {
                    Buttons1 = (byte)(Buttons1 | 64);
                }
                if (GameButtons[15])
                {
                    Buttons1 = (byte)(Buttons1 | 128);
                }
                if (GameButtons[16])
                {
                    Buttons2 = (byte)(Buttons2 | 1);
                }
                if (GameButtons[17])
                {
                    Buttons2 = (byte)(Buttons2 | 2);
                }
                if (GameButtons[18])
                {
                    Buttons2 = (byte)(Buttons2 | 4);
                }
                if (GameButtons[19])
                {
                    Buttons2 = (byte)(Buttons2 | 8);
                }
                if (GameButtons[20])
                {
                    Buttons2 = (byte)(Buttons2 | 16);
                }
                if (GameButtons[21])
                {
                    Buttons2 = (byte)(Buttons2 | 32);
                }
                if (GameButtons[22])
                {
                    Buttons2 = (byte)(Buttons2 | 64);
                }
                if (GameButtons[23])
                {
                    Buttons2 = (byte)(Buttons2 | 128);
                }
                if (GameButtons[24])
                {
                    Buttons3 = (byte)(Buttons3 | 1);
                }
                if (GameButtons[25])
                {
                    Buttons3 = (byte)(Buttons3 | 2);
                }
                if (GameButtons[26])
                {
                    Buttons3 = (byte)(Buttons3 | 4);
                }
                if (GameButtons[27])
                {
                    Buttons3 = (byte)(Buttons3 | 8);
                }
                if (GameButtons[28])
                {
                    Buttons3 = (byte)(Buttons3 | 16);
                }
                if (GameButtons[29])
                {
                    Buttons3 = (byte)(Buttons3 | 32);
                }
                if (GameButtons[30])
                {
                    Buttons3 = (byte)(Buttons3 | 64);
                }
                if (GameButtons[31])
                {
                    Buttons3 = (byte)(Buttons3 | 128);
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xCA; //send joystick
                // X is mapped differently from the other axes: 255 minus (x ^ 127), which equals x
                // ^ 128 and swaps the two halves of the range. Traced: 0 gives 128, 127 gives 255,
                // 128 gives 0 and 255 gives 127.
                outputreport[2] = (byte)Math.Abs((JoystickX ^ 127) - 255); //flip processing
                // The other axes use x ^ 127, which flips the low seven bits: 0 gives 127, 127
                // gives 0, 128 gives 255 and 255 gives 128, so each half of the range is reversed
                // in place.
                outputreport[3] = (byte)(JoystickY ^ 127);
                outputreport[4] = (byte)(JoystickZrot ^ 127);
                outputreport[5] = (byte)(JoystickZ ^ 127);
                outputreport[6] = (byte)(Slider ^ 127);
                outputreport[7] = Buttons0;
                outputreport[8] = Buttons1;
                outputreport[9] = Buttons2;
                outputreport[10] = Buttons3;
                outputreport[11] = 0x0;
                outputreport[12] = Hat; //hat value
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        /// <summary>
        /// Sends command 0xee with zero reason bytes, the same report SetOEMVersionID sends when
        /// Reboot is true. The entry stays in ConnectedDevices. If the device then drops off, the
        /// list changes through HandlePIEHidError, and a return reaches it through MessageSnooper.
        /// </summary>
        public void RebootDevice(int ConnectedDeviceIndex)
        {
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }

                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xee; //reset c03
                outputreport[2] = 0; //no reason, transmit zero
                outputreport[3] = 0;
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }
        public void ChangePID(int ConnectedDeviceIndex, int desiredPID)
        {
            /*  Valid desiredPID values
             * 1049     XKC
             * 1051     XKC-P
             * 1127     XKC Rev. 2
             * 1129     XKC-P Rev. 2
             * 1130     XKC-DS Rev. 2
             * 1132     XKC-JS Rev. 2
             */ 
            if (ConnectedDevices != null)
            {
                if ((ConnectedDevices.Count() <= 0) || (ConnectedDeviceIndex <= -1) || (ConnectedDeviceIndex >= ConnectedDevices.Count()))
                {
                    return;
                }
                if ((TargetProductID != ConnectedDevices[ConnectedDeviceIndex].Pid) && (TargetProductID != -1))
                {
                    return;
                }
                if ((TargetUnitID != ConnectedDevices[ConnectedDeviceIndex].UnitID) && (TargetUnitID != -1))
                {
                    return;
                }
                if ((TargetOEMVersionID != ConnectedDevices[ConnectedDeviceIndex].OEMVersion) && (TargetOEMVersionID != -1))
                {
                    return;
                }
                int i = ConnectedDevices[ConnectedDeviceIndex].PieHandle;
                if (i == -1)
                {
                    return;
                }
                // Only the six PIDs listed above are accepted; any other desiredPID returns before
                // anything is sent.
                switch (desiredPID)
                {
                    case 1049:
                    case 1051:
                    case 1127:
                    case 1129:
                    case 1130:
                    case 1132:
                        {
                            break;
                        }
                    default:
                        {
                            return;
                        }
                }
                byte[] outputreport = new byte[devices[i].WriteLength];
                for (int j = 0; j < devices[i].WriteLength; j++)
                {
                    outputreport[j] = 0;
                }
                outputreport[0] = 0;
                outputreport[1] = 0xCC; //set programming mode
                // Mode 0 is sent for 1049, 1127 and 1130, the PIDs VALID_DEVICES marks as having a
                // mouse interface, and mode 2 for 1051, 1129 and 1132, the ones it marks as having
                // a joystick interface. The report does not tell PIDs within a group apart.
                // ConnectedDevices keeps the old Pid until Enumerate runs again.
                switch (desiredPID)
                {
                    case 1049:
                    case 1127:
                    case 1130:
                        {
                            outputreport[2] = 0;
                            break;
                        }
                    case 1051:
                    case 1129:
                    case 1132:
                        {
                            outputreport[2] = 2;
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
                int resultcode = (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED;
                while (resultcode == (int)PIEDevice.ErrorCodes.PIEDEVICE_NOT_CONNECTED)
                {
                    resultcode = devices[i].WriteData(outputreport);

                }
            }
        }





        /// <summary>
        /// Runs every 50 ms while the timer is enabled. It first raises any pending DeviceUnplug.
        /// Then, for each entry, it reads every queued input report, raises ButtonChange and
        /// GenerateReportData from the differences against lastdata, and stores each report as the
        /// new lastdata.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Unplug events are raised here, on the timer tick, rather than inside
            // HandlePIEHidError; the flag is cleared after the handlers return.
            if (disconnecteddevice)
            {
                XKeyPlugEventArgs tempevent = new XKeyPlugEventArgs();
                tempevent.PID = removeddevice.Pid;
                tempevent.UID = removeddevice.UnitID;
                tempevent.OEMVersionID = removeddevice.OEMVersion;
                tempevent.PIEHandle = removeddevice.PieHandle;
                OnDeviceUnPlug(tempevent);
                disconnecteddevice = false;
            }
            if ((ConnectedDevices == null) || (ConnectedDevices.Count() == 0))
            {
                return;
            }
            else
            {
                XKeyEventArgs tempevent;
                for (int i = 0; i < ConnectedDevices.Count(); i++)
                {
                    if (ConnectedDevices[i].PieHandle != -1)
                    {
                        // A filter mismatch returns from the whole tick, not just from this entry,
                        // so entries after it are not read on this tick.
                        if ((TargetProductID != ConnectedDevices[i].Pid) && (TargetProductID != -1))
                        {
                            return;
                        }
                        if ((TargetUnitID != ConnectedDevices[i].UnitID) && (TargetUnitID != -1))
                        {
                            return;
                        }
                        if ((TargetOEMVersionID != ConnectedDevices[i].OEMVersion) && (TargetOEMVersionID != -1))
                        {
                            return;
                        }
                        int handle = ConnectedDevices[i].PieHandle;
                        byte[] report = null;
                        // ReadData is called until it stops returning NO_ERROR, so every report
                        // queued since the last tick is handled, in order, within one tick.
                        while (devices[handle].ReadData(ref report) == (int)PIEDevice.ErrorCodes.NO_ERROR)
                        {
                            // Compares against the PIEDevice's own Pid; a mismatch stops reading
                            // this entry for the rest of the tick.
                            if ((TargetProductID != devices[handle].Pid) && (TargetProductID != -1))
                            {
                                break;
                            }

                            bool isGeneratedReport = false;
                            // A byte 2 above 3 ends the tick at once. The remaining reports of
                            // this entry and all later entries wait for the next tick, and
                            // lastdata is not updated from this report.
                            if (report[2] > 3)
                            {
                                return;
                            }
                            if ((report[2] == 2) || (report[2] == 3))
                            {
                                isGeneratedReport = true;
                            }

                            // Big-endian 32-bit timestamp from bytes 7..10: bytes 00 01 02 03 give
                            // 66051. The L suffix makes the top-byte product a long, so 0xFF in
                            // byte 7 cannot overflow an int.
                            long timestamp = (report[7] * 0x1000000L) + (report[8] * 0x10000) + (report[9] * 0x100) + (report[10]);
                            // UnitID follows byte 1 of every report, so a unit ID changed on the
                            // device shows here without re-enumeration, and the TargetUnitID guard
                            // above sees it on the next tick.
                            ConnectedDevices[i].UnitID = report[1];
                            // Byte 2 holds 0..3 at this point. A change whose new value has bit 1
                            // clear raises ButtonChange with CID 1017 and PressState taken from
                            // bit 0, so 0 to 1 is a press and 1 to 0 a release. A change to 2 or 3
                            // raises no 1017 event.
                            if (report[2] != ConnectedDevices[i].lastdata[2])
                            {
                                byte tempval;
                                tempval = (byte)((report[2] & 0x2));
                                if (tempval == 0)
                                {
                                    bool flag = true;
                                    byte tempval2;
                                    tempval2 = (byte)((report[2] & 0x1));
                                    if (tempval2 == 0)
                                    {
                                        flag = false;
                                    }
                                    int corPID = ConnectedDevices[i].Pid;
                                    int corOEM = ConnectedDevices[i].OEMVersion;
                                    int corUID = ConnectedDevices[i].UnitID;
                                    int corBID = 1017;

                                    bool isAlt = false;
                                    bool isControl = false;
                                    bool isShift = false;

                                    // Modifier flags are sampled from Control.ModifierKeys when
                                    // the report is processed, up to one tick after the device
                                    // sent it.
                                    if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                    if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                    if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                    tempevent = new XKeyEventArgs(isAlt, isControl, isShift);

                                    tempevent.PID = corPID;
                                    tempevent.OEMVersionID = corOEM;
                                    tempevent.UID = corUID;
                                    tempevent.CID = corBID;
                                    tempevent.PIEHandle = ConnectedDevices[i].PieHandle;
                                    tempevent.PressState = flag;
                                    tempevent.GeneratedData = isGeneratedReport;
                                    tempevent.TimeStamp = timestamp;
                                    tempevent.ButtonStates = GetButtonStates(report, i);
                                    if (ButtonChange != null)
                                    {
                                        ButtonChange(tempevent);
                                    }
                                }
                            }



                            // Reports with byte 2 equal to 2 or 3 also raise GenerateReportData
                            // with CID 0 and PressState false.
                            if (isGeneratedReport)
                            {
                                bool isAlt = false;
                                bool isControl = false;
                                bool isShift = false;

                                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                tempevent = new XKeyEventArgs(isAlt, isControl, isShift);

                                tempevent.PID = ConnectedDevices[i].Pid;
                                tempevent.OEMVersionID = ConnectedDevices[i].OEMVersion;
                                tempevent.UID = ConnectedDevices[i].UnitID;
                                tempevent.CID = 0;
                                tempevent.PIEHandle = ConnectedDevices[i].PieHandle;
                                tempevent.PressState = false;
                                tempevent.GeneratedData = isGeneratedReport;
                                tempevent.TimeStamp = timestamp;
                                tempevent.ButtonStates = GetButtonStates(report, i);
                                if (GenerateReportData != null)
                                {
                                    GenerateReportData(tempevent);
                                }
                            }

                            // Same bit scan as in GetSecurityKey: y selects the byte among 3..6, x
                            // the bit, and OffsetBitNumber = 8y + x. A press (state 1) or release
                            // (state 3) raises ButtonChange; held bits (state 2) and idle bits
                            // raise nothing.
                            int maxy = 4, maxx = 8;
                            for (int y = 0; y < maxy; y++)
                            {
                                for (int x = 0; x < maxx; x++)
                                {
                                    // Math.Pow is exact for these small powers, so the masks are
                                    // 1, 2, 4 and so on up to 128.
                                    int Bitmask = (int)Math.Pow(2, x);
                                    int OffsetBitNumber = (maxx * y) + x;
                                    byte Bitstate = (byte)(report[y + 3] & Bitmask);
                                    byte lastBitstate = (byte)(ConnectedDevices[i].lastdata[y + 3] & Bitmask);
                                    int stateevent = 0; //0 means none, 1 means pressed, 2 means repeat, and 3 means release
                                    if ((Bitstate != 0) && (lastBitstate == 0))
                                    {
                                        stateevent = 1;
                                    }
                                    else if ((Bitstate != 0) && (lastBitstate != 0))
                                    {
                                        stateevent = 2;
                                    }
                                    else if ((Bitstate == 0) && (lastBitstate != 0))
                                    {
                                        stateevent = 3;
                                    }

                                    int corPID = ConnectedDevices[i].Pid;
                                    int corOEM = ConnectedDevices[i].OEMVersion;
                                    int corUID = ConnectedDevices[i].UnitID;
                                    int corBID = 0;

                                    if (stateevent == 1) //down button
                                    {
                                        // Only bits 0..3 of each byte have CIDs, given by 1001 +
                                        // 4x + y; offset 25 (byte 6, bit 1) gives 1001 + 4 + 3 =
                                        // 1008. Bits 4..7 still reach the raise below with CID 0.
                                        switch (OffsetBitNumber)
                                        {
                                            case 0:
                                                corBID = 1001;
                                                break;
                                            case 1:
                                                corBID = 1005;
                                                break;
                                            case 2:
                                                corBID = 1009;
                                                break;
                                            case 3:
                                                corBID = 1013;
                                                break;

                                            case 8:
                                                corBID = 1002;
                                                break;
                                            case 9:
                                                corBID = 1006;
                                                break;
                                            case 10:
                                                corBID = 1010;
                                                break;
                                            case 11:
                                                corBID = 1014;
                                                break;

                                            case 16:
                                                corBID = 1003;
                                                break;
                                            case 17:
                                                corBID = 1007;
                                                break;
                                            case 18:
                                                corBID = 1011;
                                                break;
                                            case 19:
                                                corBID = 1015;
                                                break;

                                            case 24:
                                                corBID = 1004;
                                                break;
                                            case 25:
                                                corBID = 1008;
                                                break;
                                            case 26:
                                                corBID = 1012;
                                                break;
                                            case 27:
                                                corBID = 1016;
                                                break;
                                        }

                                        bool isAlt = false;
                                        bool isControl = false;
                                        bool isShift = false;

                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                        tempevent = new XKeyEventArgs(isAlt, isControl, isShift);

                                        tempevent.PID = corPID;
                                        tempevent.OEMVersionID = corOEM;
                                        tempevent.UID = corUID;
                                        tempevent.CID = corBID;
                                        tempevent.PIEHandle = ConnectedDevices[i].PieHandle;
                                        tempevent.PressState = true;
                                        tempevent.GeneratedData = isGeneratedReport;
                                        tempevent.TimeStamp = timestamp;
                                        tempevent.ButtonStates = GetButtonStates(report, i);
                                        if (ButtonChange != null)
                                        {
                                            ButtonChange(tempevent);
                                        }



                                    }
                                    else if (stateevent == 3)
                                    {
                                        // Release uses the same CID table as the press branch
                                        // above, so handlers can pair a press with its release by
                                        // CID.
                                        switch (OffsetBitNumber)
                                        {
                                            case 0:
                                                corBID = 1001;
                                                break;
                                            case 1:
                                                corBID = 1005;
                                                break;
                                            case 2:
                                                corBID = 1009;
                                                break;
                                            case 3:
                                                corBID = 1013;
                                                break;

                                            case 8:
                                                corBID = 1002;
                                                break;
                                            case 9:
                                                corBID = 1006;
                                                break;
                                            case 10:
                                                corBID = 1010;
                                                break;
                                            case 11:
                                                corBID = 1014;
                                                break;

                                            case 16:
                                                corBID = 1003;
                                                break;
                                            case 17:
                                                corBID = 1007;
                                                break;
                                            case 18:
                                                corBID = 1011;
                                                break;
                                            case 19:
                                                corBID = 1015;
                                                break;

                                            case 24:
                                                corBID = 1004;
                                                break;
                                            case 25:
                                                corBID = 1008;
                                                break;
                                            case 26:
                                                corBID = 1012;
                                                break;
                                            case 27:
                                                corBID = 1016;
                                                break;
                                        }

                                        bool isAlt = false;
                                        bool isControl = false;
                                        bool isShift = false;

                                        if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) { isAlt = true; }
                                        if ((Control.ModifierKeys & Keys.Control) == Keys.Control) { isControl = true; }
                                        if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift) { isShift = true; }

                                        tempevent = new XKeyEventArgs(isAlt, isControl, isShift);

                                        tempevent.PID = corPID;
                                        tempevent.OEMVersionID = corOEM;
                                        tempevent.UID = corUID;
                                        tempevent.CID = corBID;
                                        tempevent.PIEHandle = ConnectedDevices[i].PieHandle;
                                        tempevent.PressState = false;
                                        tempevent.GeneratedData = isGeneratedReport;
                                        tempevent.TimeStamp = timestamp;
                                        tempevent.ButtonStates = GetButtonStates(report, i);
                                        if (ButtonChange != null)
                                        {
                                            ButtonChange(tempevent);
                                        }
                                    }
                                }
                            }
                            // lastdata is updated only after all events for this report, since the
                            // scan and GetButtonStates both compare against it. The copy length is
                            // the device's ReadLength.
                            for (int y = 0; y < devices[handle].ReadLength; y++)
                            {
                                ConnectedDevices[i].lastdata[y] = report[y];
                            }
                            ConnectedDevices[i].UnitID = report[1];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the 17-slot snapshot attached to events. Slots 0..15 hold the transition of bits
        /// 0..3 in bytes 3..6 compared with lastdata (0 idle, 1 pressed, 2 held, 3 released), and
        /// slot 16 holds bit 0 of byte 2 as 0 or 1. It must run before lastdata is overwritten,
        /// which every caller here does. k is an index into ConnectedDevices, not a PieHandle.
        /// </summary>
        private int[] GetButtonStates(byte[] data, int k)
        {
            int[] ButtonStates = new int[17];
            int maxy = 4, maxx = 8;
            for (int y = 0; y < maxy; y++)
            {
                for (int x = 0; x < maxx; x++)
                {
                    int Bitmask = (int)Math.Pow(2, x);
                    int OffsetBitNumber = (maxx * y) + x;
                    byte Bitstate = (byte)(data[y + 3] & Bitmask);
                    byte lastBitstate = (byte)(ConnectedDevices[k].lastdata[y + 3] & Bitmask);
                    int stateevent = 0; //0 means none, 1 means pressed, 2 means repeat, and 3 means release
                    if ((Bitstate != 0) && (lastBitstate == 0))
                    {
                        stateevent = 1;
                    }
                    else if ((Bitstate != 0) && (lastBitstate != 0))
                    {
                        stateevent = 2;
                    }
                    else if ((Bitstate == 0) && (lastBitstate != 0))
                    {
                        stateevent = 3;
                    }

                    // Slot = 4x + y, so slot + 1001 equals the CID used in the events: offset 10
                    // (x 2, y 1) goes to slot 9 and CID 1010. Bits 4..7 of each byte have no slot.
                    switch (OffsetBitNumber)
                    {
                        case 0:
                            ArrButtonStates(ButtonStates, stateevent, 0);
                            break;
                        case 8:
                            ArrButtonStates(ButtonStates, stateevent, 1);
                            break;
                        case 16:
                            ArrButtonStates(ButtonStates, stateevent, 2);
                            break;
                        case 24:
                            ArrButtonStates(ButtonStates, stateevent, 3);
                            break;

                        case 1:
                            ArrButtonStates(ButtonStates, stateevent, 4);
                            break;
                        case 9:
                            ArrButtonStates(ButtonStates, stateevent, 5);
                            break;
                        case 17:
                            ArrButtonStates(ButtonStates, stateevent, 6);
                            break;
                        case 25:
                            ArrButtonStates(ButtonStates, stateevent, 7);
                            break;

                        case 2:
                            ArrButtonStates(ButtonStates, stateevent, 8);
                            break;
                        case 10:
                            ArrButtonStates(ButtonStates, stateevent, 9);
                            break;
                        case 18:
                            ArrButtonStates(ButtonStates, stateevent, 10);
                            break;
                        case 26:
                            ArrButtonStates(ButtonStates, stateevent, 11);
                            break;

                        case 3:
                            ArrButtonStates(ButtonStates, stateevent, 12);
                            break;
                        case 11:
                            ArrButtonStates(ButtonStates, stateevent, 13);
                            break;
                        case 19:
                            ArrButtonStates(ButtonStates, stateevent, 14);
                            break;
                        case 27:
                            ArrButtonStates(ButtonStates, stateevent, 15);
                            break;
                    }
                }
            }
            byte tempval;
            // Slot 16 is the current level of bit 0, not a transition like slots 0..15.
            tempval = (byte)((data[2] & 0x1));
            if (tempval == 0)
            {
                ButtonStates[16] = 0;
            }
            else
            {
                ButtonStates[16] = 1;
            }
            return ButtonStates;
        }
        /// <summary>
        /// Stores state in the slot only when it is 0..3; any other value leaves the slot as it
        /// was, which is 0 in a fresh array. The callers here pass only 0..3.
        /// </summary>
        private void ArrButtonStates(int[] ButtonStates, int state, int ind)
        {
            if (state == 0)
            {
                ButtonStates[ind] = 0;
            }
            if (state == 1)
            {
                ButtonStates[ind] = 1;
            }
            if (state == 2)
            {
                ButtonStates[ind] = 2;
            }
            if (state == 3)
            {
                ButtonStates[ind] = 3;
            }
        }
        /// <summary>
        /// Designer constructor: after the full default construction, including the first
        /// Enumerate, the component joins the container so that disposing the container reaches
        /// Dispose.
        /// </summary>
        public Xk16_8_4_(IContainer container)
            : this()
        {
            container.Add(this);
        }
        /// <summary>
        /// Sets ContainerControl, which hooks HandleCreated; device-arrival handling starts only
        /// when that handle is created after this point.
        /// </summary>
        public Xk16_8_4_(ContainerControl parentControl)
            : this()
        {
            ContainerControl = parentControl;
        }

        /// <summary>
        /// The parent control whose window receives WM_DEVICECHANGE. Each assignment adds another
        /// HandleCreated subscription without removing an earlier one.
        /// </summary>
        public ContainerControl ContainerControl
        {
            get { return parentControl; }
            set
            {
                // ContainerControl should only be set once - typically by
                // it's parent designer
                parentControl = value;
                parentControl.HandleCreated += new EventHandler(parentControl_HandleCreated);
            }
        }
        /// <summary>
        /// When sited in a designer host, a root component that is a ContainerControl becomes the
        /// parent control, so the form that holds the component receives the device messages.
        /// </summary>
        public override ISite Site
        {
            set
            {
                // base.Site is assigned first in every case; a null site, or a site without an
                // IDesignerHost, leaves ContainerControl unchanged.
                base.Site = value;
                if (value == null)
                {
                    return;
                }
                IDesignerHost host = value.GetService(typeof(IDesignerHost)) as IDesignerHost;
                if (host == null)
                {
                    return;
                }
                IComponent componentHost = host.RootComponent;
                if (componentHost is ContainerControl)
                {
                    ContainerControl = componentHost as ContainerControl;
                }
            }
        }
        /// <summary>
        /// Runs once the parent's window handle exists. It attaches a MessageSnooper to that handle
        /// and registers it for device-interface notifications; the registration handle is kept in
        /// deviceNotificationHandle and released in Dispose.
        /// </summary>
        private void parentControl_HandleCreated(object sender, EventArgs e)
        {
            snooper = new MessageSnooper(this, parentControl.Handle);

            // Size is the marshaled size of DeviceBroadcastInterface, 540 bytes with its packing.
            // dbi is static, so every instance fills the same object before registering.
            dbi.Size = Marshal.SizeOf(dbi);
            dbi.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;

            // With the all-interface-classes flag, notices for every interface class reach the
            // window, and MessageSnooper does the filtering. An earlier registration of this
            // instance is released first.
            UnregisterDeviceNotification(deviceNotificationHandle);
            deviceNotificationHandle = RegisterDeviceNotification(parentControl.Handle, dbi, DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);


        }
        /// <summary>
        /// Raises DevicePlug synchronously on the calling thread. Enumerate is the caller, so when
        /// MessageSnooper triggers it, the handlers run inside the parent's window procedure.
        /// </summary>
        protected void OnDevicePlug(XKeyPlugEventArgs e)
        {
            if (DevicePlug != null)
            {
                DevicePlug(e);
            }
        }
        /// <summary>
        /// Raises DeviceUnplug; timer1_Tick is its only caller in this class.
        /// </summary>
        protected void OnDeviceUnPlug(XKeyPlugEventArgs e)
        {
            if (DeviceUnplug != null)
            {
                DeviceUnplug(e);
            }
        }

        private MessageSnooper snooper;
        private ContainerControl parentControl;
        #region USBHIDClass methods
        /// <summary>
        /// NativeWindow subclass of the parent control's window. It sees every message sent to that
        /// window before the original procedure does, reacts to WM_DESTROY and device arrivals, and
        /// always passes the message on through base.WndProc. Removals are not handled here; they
        /// reach the component through HandlePIEHidError.
        /// </summary>
        private class MessageSnooper : NativeWindow
        {
            private Xk16_8_4_ owner;
            public MessageSnooper(Xk16_8_4_ owner, IntPtr handle)
            {
                this.owner = owner;
                this.AssignHandle(handle);
            }
            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    // On WM_DESTROY the subclass detaches from the window;
                    // parentControl_HandleCreated attaches a new MessageSnooper if the handle is
                    // created again.
                    case WM_DESTROY:
                        ReleaseHandle();
                        break;
                    case WM_DEVICECHANGE:
                        // WParam carries the event type; only DBT_DEVICEARRIVAL is acted on, so
                        // removal messages pass through untouched.
                        int eventtype = (int)m.WParam;
                        if (eventtype == DBT_DEVICEARRIVAL)
                        {
                            // LParam points at a broadcast header whose second 32-bit field, at
                            // byte offset 4, is the device type. It is read first so that only
                            // interface arrivals are marshaled as DEV_BROADCAST_DEVICEINTERFACE.
                            int devicetype = Marshal.ReadInt32(m.LParam, 4);
                            switch (devicetype)
                            {
                                case DBT_DEVTYP_DEVICEINTERFACE:
                                    DEV_BROADCAST_DEVICEINTERFACE devinterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(m.LParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                                    string devicePathName = devinterface.dbcc_name1;

                                    // The path is compared in upper case, so the prefix matches
                                    // whatever letter case the system reports.
                                    if (devicePathName.ToUpper().IndexOf("USB#VID_05F3") != -1)
                                    {
                                        // The four characters after PID_ are taken as hex text.
                                        // Example: a path containing USB#VID_05F3&PID_0419 gives
                                        // 0419.
                                        int offset = devicePathName.ToUpper().IndexOf("PID_");
                                        string pidtext = devicePathName.Substring(offset + 4, 4).ToUpper();
                                        // The six accepted texts convert to the PIDs Enumerate
                                        // opens and ChangePID accepts: 0419 is 1049, 041B is 1051,
                                        // 0467 is 1127, 0469 is 1129, 046A is 1130 and 046C is
                                        // 1132.
                                        if ((pidtext == "0419") || (pidtext == "041B") || (pidtext == "0467") || (pidtext == "0469") || (pidtext == "046A") || (pidtext == "046C"))
                                        {
                                            int convertedPID = Convert.ToInt32(pidtext, 16);
                                            // A set TargetProductID ignores arrivals with other
                                            // PIDs; this break only leaves the inner switch, and
                                            // the message still goes to base.WndProc.
                                            if ((owner._TargetProductID != -1) && (convertedPID != owner._TargetProductID))
                                            {
                                                break;
                                            }
                                            // Enumerate repeats until one run sees a device with
                                            // the arriving PID (EnumerationSuccess), at most 11
                                            // runs with a 200 ms sleep after each. The parent
                                            // window's message handling is therefore held for up
                                            // to about 2.2 s plus enumeration time. IsPluginEnum
                                            // is set before each run, so the run that finds the
                                            // device raises DevicePlug even when the list was
                                            // empty before.
                                            int loopcount = 0;
                                            EnumerationSuccess = false;
                                            expectedPID = convertedPID;
                                            while(EnumerationSuccess == false)
                                            {
                                                IsPluginEnum = true;
                                                owner.Enumerate();
                                                System.Threading.Thread.Sleep(200);
                                                loopcount++;
                                                if (loopcount > 10)
                                                {
                                                    break;
                                                }
                                            }

                                        }
                                    }
                                    break;
                            }
                        }
                        break;
                }
                base.WndProc(ref m);
            }


        }
        #endregion

        /// <summary>
        /// Per-device record kept in ConnectedDevices. Being a struct, it is copied on assignment,
        /// so changes must go through ConnectedDevices[i] directly, as this class does. lastdata is
        /// an array and is shared by any copy.
        /// </summary>
        public struct VALID_DEVICES
        {
            /// <summary>
            /// Index into the static devices array as of the last Enumerate; -1 marks an entry
            /// being removed.
            /// </summary>
            public int PieHandle;
            public int UnitID;
            /// <summary>
            /// Last input report handled for this device, ReadLength bytes, used as the baseline
            /// for detecting presses and releases.
            /// </summary>
            public byte[] lastdata;
            public int ReadLength;
            public int WriteLength;
            public int OEMVersion;
            public string ProductString;
            /// <summary>
            /// Byte 11 of the settings reply; SetOEMVersionID acts only when it is above 5.
            /// </summary>
            public int FirmwareVersion;
			
			private int _Pid;
			public bool KeyboardInterface { get; private set; }
			public bool MouseInterface { get; private set; }
			public bool JoystickInterface { get; private set; }
			/// <summary>
			/// Setting Pid also derives the three interface flags. Each of the six opened PIDs gets
			/// KeyboardInterface, 1049, 1127 and 1130 get MouseInterface, and 1051, 1129 and 1132
			/// get JoystickInterface; any other value clears all three. The flags can be set only
			/// through this setter.
			/// </summary>
			public int Pid { 
				get{ 
					return _Pid;  
					} 
				set { 
					_Pid = value; 
					switch(value){
						case 1049:
						case 1051:
						case 1127:
						case 1129:
						case 1130:
						case 1132:
						{
							KeyboardInterface = true;  
							break;
						}
						default:
						{
							KeyboardInterface = false;  
							break;
						}
					} 
					switch(value){
						case 1049:
						case 1127:
						case 1130:
						{
							MouseInterface = true;  
							break;
						}
						default:
						{
							MouseInterface = false;  
							break;
						}
					} 
					switch(value){
						case 1051:
						case 1129:
						case 1132:
						{
							JoystickInterface = true;  
							break;
						}
						default:
						{
							JoystickInterface = false;  
							break;
						}
					} 
				} 
			}
            /// <summary>
            /// Lock state from the last byte of the settings reply; it is also false when that
            /// byte's high nibble was neither 0xF nor 0.
            /// </summary>
            public bool IsDeviceLock;

        }

        #region Properties
        /// <summary>
        /// get/set the Product ID of the XKC/XKC-J to work with
        /// </summary>
        [Description("PID that this instance of the component will work with. -1 supports all valid PIDs. Change setting to limit this instance of the component to a specific valid PID.")]
        [DisplayName("TargetProductID")]
        [DefaultValue(-1)]
        public int TargetProductID
        {
            get { return _TargetProductID; }
            // Accepts -1 or one of the six opened PIDs; every other value, including any below -1,
            // becomes -1. Each assignment re-runs Enumerate, even when the value is unchanged.
            set 
            { 
                if(value < -1)
                {
                    _TargetProductID = -1;
                }
                if ((value == -1) || (value == 1049) || (value == 1051) || (value == 1127) || (value == 1129) || (value == 1130) || (value == 1132))
                {
                    _TargetProductID = value;
                }
                else
                {
                    _TargetProductID = -1;
                }
                Enumerate();
            }
        }
        [DefaultValue(-1)]
        [DisplayName("TargetUnitID")]
        [Description("UID that this instance of the component will work with. -1 supports all UIDs. Change setting (0-255) to limit this instance of the component to a specific valid PID.")]

        public int TargetUnitID
        {
            get { return _TargetUnitID; }
            // Clamps to -1..255: -5 becomes -1 and 300 becomes 255. Each assignment re-runs
            // Enumerate, whose unit-ID filter closes devices that do not match.
            set {
                _TargetUnitID = value;
                if (value < -1)
                {
                    _TargetUnitID = -1;
                }
                if (value > 255)
                {
                    _TargetUnitID = 255;
                }
                Enumerate();
            }
        }

        [DisplayName("TargetOEMVersionID")]
        [Description("OEM Version ID that this instance of the component will work with. -1 supports all valid IDs. Change setting to limit this instance of the component to a specific valid OEM Version ID (0-32767).")]
        [DefaultValue(-1)]
        public int TargetOEMVersionID
        {
            get { return _TargetOEMVersionID; }
            // Clamps to -1..65535, the range Enumerate gives OEMVersion; for example, 70000
            // becomes 65535. Each assignment re-runs Enumerate.
            set
            {
                _TargetOEMVersionID = value;
                if (value < -1)
                {
                    _TargetOEMVersionID = -1;
                }
                if (value > 0xffff)
                {
                    _TargetOEMVersionID = 65535;
                }
                Enumerate();
            }
        }
        [Description("When set to True, the component will attempt to enumerate devices automatically. When set to False, the Enumerate() method will need to be called explicitly.")]
        [DisplayName("AutoEnumerate")]
        [DefaultValue(true)]
        public bool AutoEnumerate
        {
            get { return _AutoEnumerate; }
            set { _AutoEnumerate = value; }
        }
        /// <summary>
        /// get/set application defined data
        /// </summary>
        [Bindable(true)]
        [Category("Data")]
        [Description("User-defined data as specified with the object.")]
        [DisplayName("Tag")]
        [DefaultValue("")]
        [TypeConverter(typeof(StringConverter))]
        public object Tag
        {
            get;
            set;
        }
        [Category("Behavior")]
        [DefaultValue(true)]
        [Description("Set to False to temporarily disable the component.")]
        public bool Enabled
        {
            get { return _Enabled; }
            // Enabled only starts and stops timer1. While it is false no input is read and a
            // pending unplug event waits, but the command methods still write to devices.
            set { _Enabled = value; timer1.Enabled = value; }
        }

        #endregion

        #region Delegates

        #region OnButtonHandler Delegate
        /// <summary>
        /// delegate returning an XKeyEventArgs for XKC button events
        /// </summary>
        /// <param name="e">XKeyEventArgs for XKC button events</param>
        public delegate void OnButtonHandler(XKeyEventArgs e);

        /// <summary>
        /// OnButtonHandler event
        /// </summary>
        [Description("Executed when X-keys button is pressed or released.")]
        public event OnButtonHandler ButtonChange;
        #endregion
        #region OnDeviceChangeHandler Delegate
        /// <summary>
        /// delegate returning an XKeyEventArgs for device plug or unplug events
        /// </summary>
        /// <param name="e">XKeyEventArgs for device plug or unplug events</param>
        public delegate void OnDeviceChangeHandler(XKeyPlugEventArgs e);

        /// <summary>
        /// DevicePlug event
        /// </summary>
        [Description("Executed when device is plugged in.")]
        public event OnDeviceChangeHandler DevicePlug;

        /// <summary>
        /// DeviceUnplug event
        /// </summary>
        [Description("Executed when device is unplugged.")]
        public event OnDeviceChangeHandler DeviceUnplug;

        #endregion
        #region OnGenerateReportData Delegate
        /// <summary>
        /// delegate returning an XKeyEventArgs for XKC button events
        /// </summary>
        /// <param name="e">XKeyEventArgs for XKC button events</param>
        public delegate void OnGenerateReportData(XKeyEventArgs e);

        /// <summary>
        /// OnGenerateReportData event
        /// </summary>
        [Description("Generates an input report from selected device(s).")]
        public event OnGenerateReportData GenerateReportData;

        #endregion

        #endregion
    }
}
