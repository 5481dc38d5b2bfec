/*
 * Writes a text report on mobile broadband interfaces and connections through the MbnApi interop
 * types, then archives it using the inherited temp-file collector. The report goes to
 * SourceFilterPath, which is the temp folder plus "MbnInfo.txt", and must be closed before
 * base.Collect looks for it there. Every group of queried properties sits in its own try block, so
 * one failing query drops only its lines. Cancellation closes the writer and returns 0 without
 * archiving. The report path is recorded by the temp-file base when archived, so Cleanup deletes
 * it later.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using System.IO.Compression;
using MbnApi;

namespace VeldaLin
{
    sealed class CColItemMbnInfo : CColItemTempFile
    {
        public CColItemMbnInfo(ref ZipArchive zipPackage, ref ManualResetEvent cancelEvent, ref CallbackProgress delProgress, ref DateTime timeStart) :
            base(ref zipPackage, ref cancelEvent, ref delProgress, ref timeStart, (uint)CPackageConstants.CDO_COLLECTION_ITEM_MASK.CDO_COLLECTION_ITEM_MASK_MBN_INFO)
        {
            ArchiveFolder = "MobileBroadband";
            SourceFilter = "MbnInfo.txt";
        }

        public override uint Collect()
        {
            // The writer is created outside the try, so a failure to create the file escapes this
            // method. An existing report of the same name is overwritten.
            StreamWriter sw = new StreamWriter(SourceFilterPath);
            /* compose file content */
            sw.WriteLine("Mobile Broadband Information");
            try
            {
                // If these managers cannot be created, the outer catch logs the error. The report
                // then holds only its heading and is still archived.
                MbnInterfaceManager mbnIntMgr = new MbnInterfaceManager();
                MbnConnectionProfileManager mbnConnectProfMgr = new MbnConnectionProfileManager();
                sw.WriteLine(Environment.NewLine + "*** Interface(s)");
                // GetInterfaces returns an object that is cast to an array; an empty array skips
                // straight to the connection section.
                foreach (IMbnInterface mbnInt in (IMbnInterface[])mbnIntMgr.GetInterfaces())
                {
                    // Cancellation is checked once per interface, before any of its properties are
                    // queried.
                    if (IsCancelled())
                    {
                        // This return skips base.Collect, so no file is added.
                        sw.Close();
                        return 0;
                    }
                    sw.WriteLine(Environment.NewLine + "InterfaceID:         " + mbnInt.InterfaceID);
                    
                    try
                    {
                        var intCaps = mbnInt.GetInterfaceCapability();
                        sw.WriteLine("Manufacturer:        " + intCaps.manufacturer);
                        sw.WriteLine("Model:               " + intCaps.model);
                        sw.WriteLine("DeviceID:            " + intCaps.deviceID);
                        sw.WriteLine("FirmwareInfo:        " + intCaps.firmwareInfo);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var provider = mbnInt.GetHomeProvider();
                        sw.WriteLine("Provider:            " + provider.providerName);
                        sw.WriteLine("ProviderID:          " + provider.providerID);
                        sw.WriteLine("ProviderState:       " + provider.providerState);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var readyState = mbnInt.GetReadyState();
                        sw.WriteLine("Ready State :        " + readyState.ToString());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        // The casts to IMbnRadio, IMbnSms, IMbnSignal and IMbnPinManager ask the
                        // same interface object for another interface. A device that lacks one
                        // throws, and only that section is skipped.
                        IMbnRadio mbnRadio = (IMbnRadio)mbnInt;
                        sw.WriteLine("HardwareRadioState:  " + mbnRadio.HardwareRadioState.ToString());
                        sw.WriteLine("SoftwareRadioState:  " + mbnRadio.SoftwareRadioState.ToString());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var subInfo = mbnInt.GetSubscriberInformation();
                        sw.WriteLine("SimIccID:            " + subInfo.SimIccID);
                        sw.WriteLine("SubscriberID:        " + subInfo.SubscriberID);
                        // An empty number list writes no TelephoneNumber lines, but the SIM lines
                        // above are kept.
                        var numArr = (string[])subInfo.TelephoneNumbers;

                        foreach (var telNum in numArr)
                        {
                            sw.WriteLine("TelephoneNumber:     " + telNum);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var smsIf = (IMbnSms)mbnInt;
                        MBN_SMS_STATUS_INFO pSmsStatusInfo = new MBN_SMS_STATUS_INFO();
                        smsIf.GetSmsStatus(out pSmsStatusInfo);
                        sw.WriteLine("SmsIndex:            " + pSmsStatusInfo.messageIndex);
                        sw.WriteLine("SmsFlag:             " + pSmsStatusInfo.flag);
                        var smsConfig = smsIf.GetSmsConfiguration();
                        sw.WriteLine("SmsFormat:           " + smsConfig.SmsFormat);
                        sw.WriteLine("ServiceCenterAddress:" + smsConfig.ServiceCenterAddress);
                        sw.WriteLine("MaxMessageIndex:     " + smsConfig.MaxMessageIndex);
                        sw.WriteLine("CdmaShortMsgSize:    " + smsConfig.CdmaShortMsgSize);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var signalIf = (IMbnSignal)mbnInt;
                        sw.WriteLine("SignalStrength:      " + signalIf.GetSignalStrength());
                        sw.WriteLine("SignalError:         " + signalIf.GetSignalError());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        var pinMgr = (IMbnPinManager)mbnInt;
                        // The "Pin(s)" heading is written only after the pin list is obtained, so
                        // a failed query leaves no empty heading.
                        var pinArr = (IMbnPin[])pinMgr.GetPinList();
                        sw.WriteLine(Environment.NewLine + "  *** Pin(s)");
                        foreach (var pin in pinArr)
                        {
                            sw.WriteLine();
                            sw.WriteLine("Pin Type:            " + pin.pinType);
                            sw.WriteLine("Pin Mode:            " + pin.PinMode);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }

                    try
                    {
                        // Unlike the pin section, this heading is written before the query, so a
                        // failure leaves the heading with no profiles beneath it.
                        sw.WriteLine(Environment.NewLine + "  *** Profile(s)");
                        // The profile manager created before the loop is reused here for each
                        // interface.
                        var mbnProfArr = (IMbnConnectionProfile[])mbnConnectProfMgr.GetConnectionProfiles(mbnInt);
                        foreach (var mbnProf in mbnProfArr)
                        {
                            sw.WriteLine(Environment.NewLine + mbnProf.GetProfileXmlData());
                        }

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                }//interface

                try
                {
                    // The connection section is written once, after every interface. If
                    // GetInterfaces itself throws, the outer catch skips this section entirely.
                    sw.WriteLine(Environment.NewLine + "*** Connection(s)");
                    MbnConnectionManager mbnConnectMgr = new MbnConnectionManager();
                    foreach (IMbnConnection mbnConn in (IMbnConnection[])mbnConnectMgr.GetConnections())
                    {
                        if (IsCancelled())
                        {
                            // Same cancel rule as for interfaces: the writer is closed and nothing
                            // is archived.
                            sw.Close();
                            return 0;
                        }
                        try
                        {
                            MBN_ACTIVATION_STATE pState = MBN_ACTIVATION_STATE.MBN_ACTIVATION_STATE_NONE;
                            string pcProfileId;
                            // The profile ID and activation state come back through out
                            // parameters; the initial NONE value is replaced by this call.
                            mbnConn.GetConnectionState(out pState, out pcProfileId);
                            sw.WriteLine();
                            sw.WriteLine("Profile {0}: {1}", pcProfileId, pState.ToString());
                            sw.WriteLine("Voice call state:         " + mbnConn.GetVoiceCallState().ToString());
                            sw.WriteLine("Activation Network Error: " + mbnConn.GetActivationNetworkError());
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                }


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
            // The writer must be flushed and closed before base.Collect. The folder collector then
            // sees the finished file, opens it for its read-access check and copies it into the
            // archive.
            sw.Flush();
            sw.Close();
            sw = null;
            /* collect from a temp file */
            return base.Collect();
        }
    }
}
