/*
 * Exposes two COM-visible objects and a message type: DNCResources reads the app stylesheet once
 * when it is built, and PowerMgr moves the app and its WebView2 helper processes into and out of a
 * low-power mode, answering each call with a JSON string. Enabling walks this process and every
 * process the WebView2 environment reports, giving each Idle priority, execution-speed power
 * throttling and an affinity of at most four of the highest-numbered processors. Disabling queries
 * the live process list again and restores Normal priority, no throttling and the full system
 * affinity. A private flag turns both calls into no-ops when the mode is already in the requested
 * state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using System.Security;
using Microsoft.Win32;
using System.IO.Pipes;
using System.Windows;
using System.Management;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Net.Http;
using System.IO;
using System.Collections.Concurrent;

namespace AlveVik
{
    /// <summary>
    /// The auto-dual class interface with COM visibility lets COM callers reach the public members
    /// and fields directly.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DNCResources
    {
        public string appStyle;

        public DNCResources()
        {
            // The stylesheet is read once, here, so later edits to the file are not seen by this
            // instance; a missing file makes File.ReadAllText throw, so the constructor fails.
            appStyle = File.ReadAllText(Path.Combine(System.Windows.Forms.Application.StartupPath, "./Resources/app.css"));
        }
    }

    /// <summary>
    /// Holds a channel name and a string payload; neither property has a default, so both start as
    /// null.
    /// </summary>
    public class IPCMessage
    {
        public string channel { get; set; }
        public string data { get; set; }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class PowerMgr
    {
        // Power throttling definitions
        private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;

        /// <summary>
        /// Sequential layout keeps the three uints in declared order, so the struct marshals as a
        /// 12-byte block that SetProcessInformation reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        private enum PROCESS_INFORMATION_CLASS
        {
            ProcessPowerThrottling = 4
        }

        /// <summary>
        /// Tracks only what this instance last did, not the real OS state; Enable sets it after all
        /// processes are handled, and Disable clears it.
        /// </summary>
        private bool _isEfficiencyModeEnabled = false;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool GetProcessAffinityMask(IntPtr hProcess, out IntPtr lpProcessAffinityMask, out IntPtr lpSystemAffinityMask);

        [DllImport("kernel32.dll")]
        private static extern bool SetProcessAffinityMask(IntPtr hProcess, IntPtr dwProcessAffinityMask);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(
            IntPtr hProcess,
            PROCESS_INFORMATION_CLASS ProcessInformationClass,
            IntPtr ProcessInformation,
            int ProcessInformationSize);

        /// <summary>
        /// Holds the IDs changed by the last enable and is reported back to the caller; Disable
        /// clears it but does not use it to choose which processes to reset.
        /// </summary>
        private HashSet<int> _managedProcessIds = new HashSet<int>();

        public PowerMgr()
        {

        }

        private IEnumerable<CoreWebView2ProcessInfo> GetAllWebViewProcesses()
        {
            // Each call asks CoreWV.WV's environment again, so processes started or ended since
            // the last call are reflected.
            return CoreWV.WV.CoreWebView2.Environment.GetProcessInfos();
        }

        public string GetEfficiencyMode()
        {
            // Reports the flag only, so changes made to the processes from outside this class are
            // not reflected.
            return JsonConvert.SerializeObject(new { ok = _isEfficiencyModeEnabled });
        }

        public string EnableEfficiencyMode()
        {
            try
            {
                if (_isEfficiencyModeEnabled)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        ok = true,
                        message = "Efficiency mode already enabled",
                        processIds = _managedProcessIds.ToArray()
                    });
                }

                // Set our own process efficiency
                SetProcessEfficiencyMode(Process.GetCurrentProcess());
                // If the current process cannot be switched, SetProcessEfficiencyMode throws
                // before this line, the outer catch returns ok false, and the flag stays false.
                _managedProcessIds.Add(Process.GetCurrentProcess().Id);

                // Set WebView2 processes efficiency
                var webViewProcesses = GetAllWebViewProcesses();
                foreach (var process in webViewProcesses)
                {
                    try
                    {
                        // GetProcessById throws when the process has already exited; such
                        // processes and those that refuse the changes are skipped, so the count
                        // can be lower than the number reported.
                        using var p = Process.GetProcessById(process.ProcessId);
                        SetProcessEfficiencyMode(p);
                        _managedProcessIds.Add(process.ProcessId);
                    }
                    catch (Exception)
                    {
                        // Skip processes we can't manage
                        continue;
                    }
                }

                // Set only after the loop, so a failure on the current process leaves the mode
                // reported as off.
                _isEfficiencyModeEnabled = true;

                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    message = $"Efficiency mode enabled successfully for {_managedProcessIds.Count} processes",
                    processIds = _managedProcessIds.ToArray()
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    message = "Error enabling efficiency mode: " + ex.Message,
                    processIds = _managedProcessIds.ToArray()
                });
            }
        }

        public string DisableEfficiencyMode()
        {
            try
            {
                if (!_isEfficiencyModeEnabled)
                {
                    return JsonConvert.SerializeObject(new { ok = true, message = "Efficiency mode already disabled" });
                }

                // Reset our process
                ResetProcessEfficiencyMode(Process.GetCurrentProcess());

                // Reset WebView2 processes
                var webViewProcesses = GetAllWebViewProcesses();
                // Uses the current process list rather than _managedProcessIds, so helper
                // processes started after enabling are reset as well.
                foreach (var process in webViewProcesses)
                {
                    try
                    {
                        using var p = Process.GetProcessById(process.ProcessId);
                        ResetProcessEfficiencyMode(p);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                _managedProcessIds.Clear();
                _isEfficiencyModeEnabled = false;

                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    message = "Efficiency mode disabled successfully"
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    message = "Error disabling efficiency mode: " + ex.Message
                });
            }
        }

        private void EnableEcoQoS(IntPtr processHandle)
        {
            // ControlMask names the execution-speed bit as the one this call governs, and setting
            // the same bit in StateMask turns throttling on for it.
            PROCESS_POWER_THROTTLING_STATE state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED
            };

            int stateSize = Marshal.SizeOf(state);
            // The struct is copied into unmanaged memory because SetProcessInformation takes a raw
            // pointer; the finally block frees it even if marshalling throws.
            IntPtr statePtr = Marshal.AllocHGlobal(stateSize);

            try
            {
                Marshal.StructureToPtr(state, statePtr, false);
                bool success = SetProcessInformation(
                    processHandle,
                    PROCESS_INFORMATION_CLASS.ProcessPowerThrottling,
                    statePtr,
                    stateSize);

                // A failed call does not throw: the error code is read but not passed on, so
                // callers still see success.
                if (!success)
                {
                    int error = Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(statePtr);
            }
        }

        private void DisableEcoQoS(IntPtr processHandle)
        {
            PROCESS_POWER_THROTTLING_STATE state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = 0  // Disable throttling
            };

            int stateSize = Marshal.SizeOf(state);
            IntPtr statePtr = Marshal.AllocHGlobal(stateSize);

            try
            {
                Marshal.StructureToPtr(state, statePtr, false);
                bool success = SetProcessInformation(
                    processHandle,
                    PROCESS_INFORMATION_CLASS.ProcessPowerThrottling,
                    statePtr,
                    stateSize);

                if (!success)
                {
                    int error = Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(statePtr);
            }
        }

        private void SetProcessEfficiencyMode(Process process)
        {
            try
            {
                // Set base priority to lowest
                process.PriorityClass = ProcessPriorityClass.Idle;

                // Enable power throttling
                EnableEcoQoS(process.Handle);

                // Get system affinity mask
                if (GetProcessAffinityMask(process.Handle, out _, out IntPtr systemAffinityMask))
                {
                    // Calculate number of available logical processors
                    int numProcessors = 0;
                    // Counts the set bits of the system mask; for 0xFF this gives 8 logical
                    // processors.
                    long mask = systemAffinityMask.ToInt64();
                    while (mask != 0)
                    {
                        if ((mask & 1) == 1)
                            numProcessors++;
                        // The cast to ulong makes the shift logical, so a mask with the top bit
                        // set still reaches zero instead of looping forever on sign extension.
                        mask = (long)((ulong)mask >> 1);
                    }

                    // Use only the highest-numbered cores
                    int numCores = Math.Min(4, numProcessors); // Limit to 4 cores
                    long efficiencyMask = 0;
                    for (int i = 0; i < numCores; i++)
                    {
                        // Sets bits from numProcessors-1 downward: with 8 processors and 4 cores
                        // this sets bits 7, 6, 5 and 4, giving 0xF0.
                        efficiencyMask |= (1L << (numProcessors - 1 - i));
                    }

                    // Intersect with system affinity mask to ensure we only use available cores
                    IntPtr finalMask = new IntPtr(efficiencyMask & systemAffinityMask.ToInt64());

                    // The result is ANDed with the system mask, so only processors in that mask
                    // are kept; for 0xF0 and 0xFF the mask stays 0xF0.
                    SetProcessAffinityMask(process.Handle, finalMask);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ResetProcessEfficiencyMode(Process process)
        {
            try
            {
                // Reset process priority
                process.PriorityClass = ProcessPriorityClass.Normal;

                // Disable power throttling
                DisableEcoQoS(process.Handle);

                // Reset affinity to all processors
                if (GetProcessAffinityMask(process.Handle, out _, out IntPtr systemAffinityMask))
                {
                    // Passing the system mask back lets the process run on every processor the
                    // system allows.
                    SetProcessAffinityMask(process.Handle, systemAffinityMask);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
