/*
 * Builds a hardware diagnostic report window that scans only when asked, shows the text for
 * review, and then saves it locally or posts it to a server after an explicit confirmation. It
 * also builds a small themed dialog that supplies that confirmation and the info and warning
 * messages. The report window takes its language flag and the hardware Computer from its owner,
 * which must be a MainWindow. The themed dialog reads the language back from its owner when that
 * owner is the report window. The report field is the shared state: a scan fills it, and save and
 * send need it. The busy flag, set through SetBusy, keeps scan, save and send from overlapping.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Input;
using LibreHardwareMonitor.Hardware;
using HardwareScanner.Core;

namespace NortaTia
{
    /// <summary>Themed message and confirmation dialog used by the diagnostic report window.</summary>
    public partial class DiagnosticThemeDialog : Window
    {
        /// <summary>
        /// The owner is assigned and its resources are merged in so the dialog picks up the owner's
        /// theme brushes and styles. The owner must not be null, because its Resources are read
        /// here. When confirmation is false, the cancel button is collapsed and the confirm button
        /// reads OK.
        /// </summary>
        private DiagnosticThemeDialog(Window owner, string title, string message, bool confirmation, string icon)
        {
            Owner = owner;
            InitializeComponent();
            Resources.MergedDictionaries.Add(owner.Resources);
            DialogTitle.Text = title;
            DialogMessage.Text = message;
            DialogIcon.Text = icon;
            CancelButton.Visibility = confirmation ? Visibility.Visible : Visibility.Collapsed;
            bool polish = IsPolish(owner);
            ConfirmButton.Content = confirmation
                ? (polish ? "Tak, wyślij" : "Yes, send")
                : "OK";
            CancelButton.Content = polish ? "Anuluj" : "Cancel";
            CloseDialogButton.ToolTip = polish ? "Zamknij" : "Close";
            Title = polish ? "NortaTia — komunikat" : "NortaTia — message";
        }

        /// <summary>
        /// The language follows the owner only when that owner is a DiagnosticReportWindow; any
        /// other owner gets English text.
        /// </summary>
        private static bool IsPolish(Window owner)
            => owner is DiagnosticReportWindow diagnostic && diagnostic.IsPolish;

        public static bool ConfirmSend(Window owner)
        {
            bool polish = IsPolish(owner);
            var dialog = new DiagnosticThemeDialog(
                owner,
                polish ? "Potwierdzenie wysyłki" : "Confirm report submission",
                polish
                    ? "Czy na pewno chcesz przesłać wyświetlony raport diagnostyczny na serwer IxraTro?\n\nWysyłka jest dobrowolna i nastąpi tylko raz po potwierdzeniu."
                    : "Are you sure you want to send the displayed diagnostic report to the IxraTro server?\n\nSending is optional and will occur only once after your confirmation.",
                true,
                "?");
            // Only the confirm button sets DialogResult to true. Cancel, the close button or any
            // other exit from ShowDialog counts as a refusal.
            return dialog.ShowDialog() == true;
        }
        public static void ShowInfo(Window owner, string title, string message)
            => new DiagnosticThemeDialog(owner, title, message, false, "✓").ShowDialog();
        public static void ShowWarning(Window owner, string title, string message)
            => new DiagnosticThemeDialog(owner, title, message, false, "⚠").ShowDialog();
        private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
        /// <summary>
        /// DragMove throws InvalidOperationException if the left button is already released when it
        /// runs, so that case is swallowed instead of crashing the dialog.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Explicit one-file diagnostic report dialog used for manual hardware support.</summary>
    public partial class DiagnosticReportWindow : Window
    {
        /// <summary>
        /// Target of the multipart POST in Send_Click.
        /// </summary>
        private const string Endpoint = "https://ixratro.example/GalePRIZM/api/report.php";
        /// <summary>
        /// Lowercase page key, sent as the "category" form field and used in the default save file
        /// name.
        /// </summary>
        private readonly string category;
        private readonly bool polish;
        /// <summary>
        /// Null until a scan succeeds, and reset to null when a new scan starts; save and send do
        /// nothing while it is null.
        /// </summary>
        private string report;
        /// <summary>
        /// Set through SetBusy while a scan or send runs; every click handler except cancel returns
        /// early while it is true.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Picks the Polish or English string by the language flag fixed at construction.
        /// </summary>
        private string L(string pl, string en) => polish ? pl : en;
        internal bool IsPolish => polish;

        /// <summary>
        /// The owner must be a MainWindow, otherwise the cast throws. The page must be "Cooling",
        /// "Lighting" or "Monitoring"; any other value throws ArgumentOutOfRangeException before
        /// the UI is built. "Monitoring" gets its issue title from the default arm.
        /// </summary>
        public DiagnosticReportWindow(Window owner, string page)
        {
            Owner = owner;
            polish = ((MainWindow)owner).IsPolishDiagnosticLanguage;
            category = page switch { "Cooling" => "cooling", "Lighting" => "lighting", "Monitoring" => "monitoring", _ => throw new ArgumentOutOfRangeException(nameof(page)) };
            InitializeComponent();
            Resources.MergedDictionaries.Add(owner.Resources);
            IssueTitle.Text = page switch
            {
                "Cooling" => L("⚠ Nie działa chłodzenie", "⚠ Cooling not working"),
                "Lighting" => L("⚠ Nie działa oświetlenie", "⚠ Lighting not working"),
                _ => L("⚠ Brak odczytów", "⚠ No sensor readings")
            };
            Title = L("Zgłoszenie problemu — NortaTia", "Report a problem — NortaTia");
            WindowHeading.Text = Title;
            CloseWindowButton.ToolTip = L("Zamknij", "Close");
            SubtitleText.Text = L("Diagnostyka i zgłoszenie problemu", "Diagnostics and problem report");
            IntroText.Text = L("Jeśli funkcja nie działa prawidłowo, możesz wykonać diagnostykę sprzętu i przesłać raport do IxraTro. Skanowanie rozpocznie się dopiero po naciśnięciu przycisku.", "If a feature is not working properly, you can scan your hardware and submit a report to IxraTro. Scanning starts only when you press the button.");
            ScanButton.Content = L("Skanuj sprzęt", "Scan hardware");
            StatusText.Text = L("Oczekiwanie na skanowanie", "Waiting to scan");
            PreviewHeading.Text = L("Podgląd raportu diagnostycznego (TXT)", "Diagnostic report preview (TXT)");
            ReportPreview.Text = L("Po zakończeniu skanowania tutaj pojawi się pełna zawartość raportu.", "The full report will appear here after scanning.");
            PrivacyText.Text = L("Raport nie jest wysyłany automatycznie. Przed wysłaniem możesz przejrzeć całą jego zawartość. Nie zbieramy ukrytej telemetrii ani danych identyfikujących użytkownika.", "The report is never sent automatically. You can review its full contents before sending. We do not collect hidden telemetry or user-identifying information.");
            EmailHelpText.Text = L("Nie chcesz wysyłać raportu przez aplikację? Zapisz go jako TXT i wyślij samodzielnie na adres ", "Prefer not to send the report through the app? Save it as TXT and email it yourself to ");
            SendButton.Content = L("Wyślij do IxraTro", "Send to IxraTro");
            SaveButton.Content = L("Zapisz jako TXT", "Save as TXT");
            CancelButton.Content = L("Anuluj", "Cancel");
        }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click returns early, so its second press does not start a drag.
            if (e.ClickCount == 2) return;
            if (e.LeftButton == MouseButtonState.Pressed)
                try { DragMove(); } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Send and save are enabled only when the window is idle and a report exists. After a
        /// failed scan, both stay disabled while scanning is enabled again.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            ScanButton.IsEnabled = !value;
            SendButton.IsEnabled = !value && report != null;
            SaveButton.IsEnabled = !value && report != null;
        }
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            // Clearing the old report first means a failed rescan leaves nothing to save or send,
            // rather than the earlier result.
            report = null;
            SetBusy(true);
            StatusText.Text = L("Trwa skanowanie…", "Scanning…");
            ReportPreview.Text = L("Trwa skanowanie sprzętu. Nie zamykaj okna.", "Scanning hardware. Please keep this window open.");
            try
            {
                // The Computer is fetched on the UI thread, and only the scan runs on the thread
                // pool. The await resumes on the UI thread, so the text controls can be set
                // afterwards.
                Computer computer = ((MainWindow)Owner).GetDiagnosticComputer();
                string scanned = await Task.Run(() => new HardwareScanService().Scan(computer));
                report = scanned;
                ReportPreview.Text = scanned;
                StatusText.Text = L("Skanowanie zakończone — sprawdź raport przed wysłaniem.", "Scan complete — review the report before sending.");
            }
            catch (Exception)
            {
                // Any exception from fetching the Computer or scanning ends here with report still
                // null.
                StatusText.Text = L("Błąd skanowania", "Scan error");
                ReportPreview.Text = L("Skanowanie nie powiodło się. Nie utworzono raportu.", "Scan failed. No report was created.");
                DiagnosticThemeDialog.ShowWarning(this, L("Błąd skanowania", "Scan error"), L("Nie udało się wykonać skanowania sprzętu.", "Could not scan the hardware."));
            }
            finally { SetBusy(false); }
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (busy || report is null) return;
            // The timestamp in the name, for example "NortaTia_cooling_20240102_153045.txt",
            // keeps repeated saves from overwriting each other by default.
            var dialog = new SaveFileDialog { Filter = L("Raport tekstowy (*.txt)|*.txt", "Text report (*.txt)|*.txt"), FileName = $"NortaTia_{category}_{DateTime.Now:yyyyMMdd_HHmmss}.txt", DefaultExt = ".txt", AddExtension = true };
            // Cancelling the file dialog returns without touching the status text.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // UTF8Encoding(false) writes UTF-8 without a byte order mark; the send path
                // encodes the report the same way.
                File.WriteAllText(dialog.FileName, report, new UTF8Encoding(false));
                StatusText.Text = L("Raport zapisany lokalnie.", "Report saved locally.");
            }
            catch (Exception)
            {
                DiagnosticThemeDialog.ShowWarning(this, L("Błąd zapisu", "Save error"), L("Nie udało się zapisać pliku TXT.", "Could not save the TXT file."));
            }
        }
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (busy || report is null) return;
            // Nothing is sent unless the user confirms. SetBusy runs only after confirmation, so
            // declining leaves the buttons as they were.
            if (!DiagnosticThemeDialog.ConfirmSend(this)) return;
            SetBusy(true);
            StatusText.Text = L("Wysyłanie raportu…", "Sending report…");
            try
            {
                // Each send creates a new client with a 35-second timeout; running past it throws
                // and is handled like any other send failure.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(35) };
                using var body = new MultipartFormDataContent();
                // The form carries two parts: the category text and the report as a text/plain
                // file named diagnostic.txt.
                body.Add(new StringContent(category), "category");
                using var file = new ByteArrayContent(new UTF8Encoding(false).GetBytes(report));
                file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
                body.Add(file, "report", "diagnostic.txt");
                using var response = await client.PostAsync(Endpoint, body);
                // The response body is parsed as JSON even before the status is checked, so a
                // non-JSON body throws here and counts as a failure.
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Success needs a 2xx status and a top-level "ok" property that is the JSON
                // literal true. For example, {"ok":"true"} or {"ok":1} is treated as rejected.
                if (!response.IsSuccessStatusCode || !json.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException("Server rejected report");
                StatusText.Text = L("Raport został przyjęty przez serwer IxraTro.", "Report received by the IxraTro server.");
                DiagnosticThemeDialog.ShowInfo(this, L("Raport wysłany", "Report sent"), L("Raport został pomyślnie przesłany do IxraTro.", "Report successfully sent to IxraTro."));
            }
            catch (Exception)
            {
                // The report is kept after a failure, so retry and save stay available once
                // SetBusy(false) runs.
                StatusText.Text = L("Nie udało się wysłać raportu. Możesz zapisać go jako TXT.", "Could not send the report. You can save it as TXT.");
                DiagnosticThemeDialog.ShowWarning(
                    this,
                    L("Błąd wysyłki", "Sending error"),
                    L(
                        "Wysyłka nie powiodła się. Raport nie został usunięty — możesz spróbować ponownie lub zapisać go jako TXT.",
                        "Sending failed. Your report is still available — you can retry or save it as TXT."));
            }
            finally { SetBusy(false); }
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
