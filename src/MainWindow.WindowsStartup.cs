/*
 * Turns elevated autostart on or off for the current Windows user through the Task Scheduler COM
 * service. Disabling deletes the named task and treats a missing task as success. Enabling builds
 * a logon-triggered task that runs this executable with highest privileges, then registers it.
 * Both paths end by calling RemoveLegacyRunEntry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Motherboard;
namespace NortaTia
{
    public partial class MainWindow : System.Windows.Window
    {
        private static void SetWindowsStartup(bool enabled)
        {
            dynamic folder = OpenStartupTaskFolder();
            if (!enabled)
            {
                try
                {
                    folder.DeleteTask(StartupTaskName, 0);
                }
                catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == unchecked((int)0x80070002))
                {
                    // The scheduled task is already absent.
                }
                RemoveLegacyRunEntry();
                return;
            }
            var executablePath = Environment.ProcessPath
                ?? throw new InvalidOperationException("Application path is unavailable.");
            // A path ending in dotnet.exe passes the first test but fails the second, so running
            // under the dotnet host is rejected instead of registering the host itself.
            if (!executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                executablePath.EndsWith("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Autostart requires a published NortaTia executable, not dotnet run.");
            }
            // The SID is used both as the task principal and as the logon trigger's user, so only
            // this user's logon starts the task.
            var userSid = WindowsIdentity.GetCurrent().User?.Value
                ?? throw new InvalidOperationException("Current Windows user SID is unavailable.");
            dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            scheduler.Connect();
            dynamic task = scheduler.NewTask(0);
            task.RegistrationInfo.Description = "NortaTia RGB - elevated startup for the current user";
            task.Principal.UserId = userSid;
            // An interactive-token logon with run level 1 (highest) runs elevated in the user's
            // session without a stored password.
            task.Principal.LogonType = 3;
            task.Principal.RunLevel = 1;
            task.Settings.Enabled = true;
            task.Settings.StartWhenAvailable = true;
            task.Settings.DisallowStartIfOnBatteries = false;
            task.Settings.StopIfGoingOnBatteries = false;
            // PT0S sets no time limit, so the long-running app is not stopped.
            task.Settings.ExecutionTimeLimit = "PT0S";
            task.Settings.MultipleInstances = 2;
            // Type 9 is a logon trigger.
            dynamic trigger = task.Triggers.Create(9);
            trigger.UserId = userSid;
            trigger.Enabled = true;
            dynamic action = task.Actions.Create(0);
            action.Path = executablePath;
            action.Arguments = "--startup";
            action.WorkingDirectory = Path.GetDirectoryName(executablePath);
            const int createOrUpdate = 6;
            const int interactiveTokenLogon = 3;
            // Flag 6 creates the task or replaces an existing one of the same name, so enabling
            // twice does not fail.
            folder.RegisterTaskDefinition(
                StartupTaskName,
                task,
                createOrUpdate,
                null,
                null,
                interactiveTokenLogon,
                null);
            RemoveLegacyRunEntry();
        }
    }
}
