// ReSharper disable InvertIf

using System;
using System.Collections.Async;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using GoogleParser.GApi;
using GoogleParser.Helpers;
using GoogleParser.Models;
using GoogleParser.Properties;
using GoogleParser.Views;
using Microsoft.Win32;
using Screen = Caliburn.Micro.Screen;

namespace GoogleParser.ViewModels
{
    // ReSharper disable once ClassNeverInstantiated.Global
    class MainWindowViewModel : Screen
    {
        #region Variables

        /// <summary>
        /// Backs IsStarted, which is true while a parse run or the activation dialog is active.
        /// </summary>
        private bool isStarted;
        /// <summary>
        /// Replaced with a fresh source on every Stop, so a later Start does not get a token that
        /// is already cancelled.
        /// </summary>
        private CancellationTokenSource parseCancellationTokenSource = new CancellationTokenSource();
        private WindowManager windowManager;
        private string status = "";
        /// <summary>
        /// Loaded from settings and appended to on every request made with the verified key, but
        /// never pruned in memory; only the getter and Closing filter it.
        /// </summary>
        private List<DateTime> lastDayRequestsTimes = Properties.Settings.Default.LastDayRequests;

        #endregion

        #region Properties

        /// <summary>
        /// Also raises IsDataButtonsEnabled because that property is derived from this one.
        /// </summary>
        public bool IsStarted
        {
            get => isStarted;
            set
            {
                isStarted = value;
                NotifyOfPropertyChange(nameof(IsStarted));
                NotifyOfPropertyChange(nameof(IsDataButtonsEnabled));
            }
        }

        public string Status
        {
            get => status;
            set
            {
                // Skips the notification when the text is unchanged.
                if (value == status) return;
                status = value;
                NotifyOfPropertyChange(nameof(Status));
            }
        }

        /// <summary>
        /// Splits the box text on '\n', drops blank lines and trims, which also strips the '\r' of
        /// Windows line ends; "Cafe\r\n\r\nBar" gives ["Cafe", "Bar"], and null text gives an empty
        /// list.
        /// </summary>
        public List<string> Categories => CategoriesText?.Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList() ?? new List<string>();

        public List<string> Locations => LocationsText?.Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList() ?? new List<string>();

        public bool ExtractEmails { get; set; } = false;

        public string Token => Properties.Settings.Default.Token;
        public List<string> UnverifiedTokens => Properties.Settings.Default.UnverifiedTokens;

        public int LimitPerDay => Properties.Settings.Default.LimitPerDay;

        public int TimeForParseEmail => Properties.Settings.Default.TimeForParseEmail;
       
        public bool UseVerifiedToken => Properties.Settings.Default.UseVerifiedApi;

        /// <summary>
        /// The getter returns a filtered copy holding only the last 24 hours, so an entry from 25
        /// hours ago no longer counts towards the limit.
        /// </summary>
        public List<DateTime> LastDayRequestsTimes
        {
            get => lastDayRequestsTimes.Where(d => d >= DateTime.Now.AddHours(-24)).ToList();
            set => lastDayRequestsTimes = value;
        }

        public string LocationsText { get; set; }

        public string CategoriesText { get; set; }

        /// <summary>
        /// Applies only with the verified key; with LimitPerDay 1000 and 1000 requests in the last
        /// 24 hours, 1000 &lt; 1000 is false, so the limit counts as reached.
        /// </summary>
        private bool LimitReached => UseVerifiedToken && !(LastDayRequestsTimes.Count < LimitPerDay);

        public bool IsDataButtonsEnabled => !IsStarted;

        public int MaxUserCount { get; set; } = 60;

        public bool IsUseBrowser { get; set; }

        public double Distance { get; set; } = 50000;

        public ProxyHandler ProxyHandler { get; set; } = new ProxyHandler();

        public GoogleMapsRequestApi RequestApi { get; set; }

        /// <summary>
        /// Parse and Export reach the request API only through this interface view of RequestApi.
        /// </summary>
        public IGoogleMapsApi GoogleMapsApi => RequestApi;

        public BindableCollection<GPage> Pages { get; set; } = new BindableCollection<GPage>();

        #endregion

        #region Init

        /// <summary>
        /// The API shares ProxyHandler, so proxies set later by UpdateProxy apply to its requests;
        /// the status line is rewritten on every table change, including Clear.
        /// </summary>
        public MainWindowViewModel()
        {
            RequestApi = new GoogleMapsRequestApi(ProxyHandler);
            Pages.CollectionChanged += (e, o) => { Status = $"{Pages.Count} row(s) in table"; };
            UpdateProxy();
        }

        #endregion

        /// <summary>
        /// CheckDemo and Settings open their dialogs through windowManager, so they need this
        /// initialization to have run first.
        /// </summary>
        protected override void OnInitialize() => windowManager = new WindowManager();

        #region Handlers

        /// <summary>
        /// CheckDemo runs on a pool thread, which is why it marshals its UI work through the
        /// dispatcher.
        /// </summary>
        public async void Loaded() => await Task.Run(() => CheckDemo());

        /// <summary>
        /// Cancellation from Stop is swallowed here; Parse itself resets IsStarted in its finally
        /// block.
        /// </summary>
        public async void Start()
        {
            IsStarted = true;
            try
            {
                await Parse(parseCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Stop()
        {
            parseCancellationTokenSource.Cancel();
            parseCancellationTokenSource = new CancellationTokenSource();
        }

        #endregion

        /// <summary>
        /// Rows still allowed in the table; with MaxParseCount 100 and 40 rows it is 60.
        /// </summary>
        public int LeftToParse => (LocalSettings.Current.MaxParseCount - Pages.Count);
        public string Mac { get; set; }

        #region Demo

        /// <summary>
        /// Stores Mac for SaveData, shows a temporary status while the licence is checked, then
        /// restores the old text. If the machine is still in demo mode, it stops any run and shows
        /// the modal key dialog, with IsStarted set so the data buttons stay disabled. The
        /// application shuts down unless activation succeeds.
        /// </summary>
        public async void CheckDemo()
        {
            Mac = Util.FetchMacId();
            var oldstatus = Status;
            Status = "Checking license...";
            var mac = await CheckLicense();
            Application.Current.Dispatcher.Invoke(() => Status = oldstatus);
            if (LocalSettings.Current.IsDemo)
            {
                Application.Current.Dispatcher.Invoke(() =>
               {
                   Stop();
                   IsStarted = true;
                   var wd = new RegisterKeyWindowViewModel(mac);
                   windowManager.ShowDialog(wd);
                   if (!wd.Activated)
                       Application.Current.Shutdown();
                   IsStarted = false;
                   LocalSettings.Current.IsDemo = false;
               });
            }
        }

        /// <summary>
        /// Clears IsDemo only on a positive answer; on an error it shows a message and leaves the
        /// flag as it was. The machine id is returned in both cases so the key dialog can send it.
        /// </summary>
        public async Task<string> CheckLicense()
        {
            var macid = Util.FetchMacId();
            try
            {
                var result = await WELNEVIOApi.CheckMac(macid);
                if (result)
                {
                    LocalSettings.Current.IsDemo = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in checking demo status.\n" + ex.Message, "Error");
            }
            return macid;
        }

        #endregion

        #region Parse

        /// <summary>
        /// Searches every category against every location in turn. Pages go to the bound table, and
        /// every stop condition ends the run by throwing an exception that the outer handlers turn
        /// into a message.
        /// </summary>
        public async Task Parse(CancellationToken token)
        {
            List<GPage> savepages = new List<GPage>();
            // Index into the unverified keys; it is shared by all category and location pairs, so
            // once a key is exhausted the later pairs start from the next one.
            int tokenIndex = 0;

            // On OVER_QUERY_LIMIT it moves to the next key and reruns the whole search. With three
            // keys, a failure on key 0 retries with key 1, then key 2, and a failure on key 2
            // propagates because 2 + 1 < 3 is false.
            async Task TryWithUnverifiedTokens(Func<string, Task> search, List<string> tokens)
            {
                try
                {
                    await search(tokens[tokenIndex]);
                }
                catch (GoogleApiException e) when (e.ErrorMessage == "OVER_QUERY_LIMIT" && tokenIndex + 1 < tokens.Count)
                {
                    tokenIndex++;
                    await TryWithUnverifiedTokens(search, tokens);
                }
            }

            // The verified key is used alone, with no rotation.
            async Task TryWithTokens(Func<string, Task> search, List<string> tokens)
            {
                if (UseVerifiedToken)
                    await search(Token);
                else
                    await TryWithUnverifiedTokens(search, tokens);
            }

            try
            {
                // A table that is already full ends the run at once with the full-version message.
                if (LeftToParse == 0)
                    throw new LimitReachedException();

                // Either the verified key or at least one unverified key must be configured,
                // depending on the mode.
                if ((string.IsNullOrWhiteSpace(Token) && UseVerifiedToken) || (UnverifiedTokens.Count == 0 && !UseVerifiedToken))
                {
                    MessageBox.Show("Google Api key not setted! Check settings");
                    IsStarted = false;
                    return;
                }

                foreach (var category in Categories)
                {
                    foreach (var location in Locations)
                    {
                        // Checked before each pair, so no further search starts once the daily
                        // limit is reached.
                        if (LimitReached)
                            throw new Exception("Daily limit reached");

                        // An INVALID_REQUEST for one pair is swallowed, so the loop moves on to
                        // the next pair.
                        try
                        {
                            await TryWithTokens(async (gtoken) =>
                            {

                                // The requested count is the smaller of the remaining quota and
                                // MaxUserCount; with 25 left and 60 per search, 25 are requested.
                                IAsyncEnumerable<GPage> pageenumerator = GoogleMapsApi.SearchPages(category, location, gtoken, Math.Min(LeftToParse, MaxUserCount), Distance);

                                // One timestamp is logged for the search request itself and one
                                // more for each page that follows.
                                if (UseVerifiedToken)
                                {
                                    lastDayRequestsTimes.Add(DateTime.Now);
                                }

                                token.ThrowIfCancellationRequested();
                                var i = 0;
                                // A linked source, so the enumeration ends either on Stop or when
                                // this search cancels it locally.
                                var enumeratorTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                                try
                                {
                                    await pageenumerator.ForEachAsync(async p =>
                                    {
                                        // Cancelling here stops the enumeration after the current
                                        // page, which is still processed.
                                        if (LimitReached)
                                        {
                                            enumeratorTokenSource.Cancel();
                                        }
                                        if (UseVerifiedToken)
                                        {
                                            lastDayRequestsTimes.Add(DateTime.Now);
                                        }

                                        // Failures during e-mail lookup are ignored, so one page
                                        // cannot stop the run.
                                        if (ExtractEmails)
                                        {
                                            try
                                            {
                                                await GoogleMapsApi.GetEmail(p, gtoken, TimeForParseEmail, token);
                                            }
                                            catch { }
                                        }

                                        // Adds only pages not already in the table while quota
                                        // remains. Pages is bound to the grid, so the add goes through
                                        // the dispatcher.
                                        if (!Pages.Contains(p) && LeftToParse != 0 && (MaxUserCount - i != 0))
                                        {
                                            savepages.Add(p);
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                Pages.Add(p);
                                            });
                                        }

                                        // The moment the table reaches MaxParseCount, this exception
                                        // leaves both loops and reaches the outer handler.
                                        if (LeftToParse == 0)
                                            throw new LimitReachedException();


                                        // i is compared before it is incremented. With MaxUserCount 2,
                                        // pages 1 and 2 are added, and page 3 is skipped by the check
                                        // above and cancels the enumeration.
                                        if ((MaxUserCount - (i++)) == 0)
                                        {
                                            enumeratorTokenSource.Cancel();
                                        }
                                        token.ThrowIfCancellationRequested();
                                    }, enumeratorTokenSource.Token);
                                }
                                // A local cancel ends only this search; a cancel from Stop still ends the run.
                                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                                {
                                }
                                finally
                                {
                                    enumeratorTokenSource.Dispose();
                                }

                                // After a search finishes, a reached daily limit ends the whole
                                // run with a message.
                                if (LimitReached)
                                    throw new Exception("Daily limit reached");

                            }, UnverifiedTokens);

                        }
                        catch (GoogleApiException e) when (e.ErrorMessage == "INVALID_REQUEST")
                        { }
                    }
                }

                // Reached only when every pair has been processed without a stop condition.
                MessageBox.Show("Extraction process is complete");
                IsStarted = false;
            }
            catch (OperationCanceledException)
            {
                
            }
            catch (GoogleApiException e)
            {
                MessageBox.Show("Google Api error: " + e.ErrorMessage + "\nUri: " + e.Url);
            }
            catch (LimitReachedException)
            {
                MessageBox.Show($"Extraction process is complete.\nTo extract more then {LocalSettings.Current.MaxParseCount} pages you need to buy the full version.");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\n\n" + e.StackTrace);
            }
            finally
            {
                // Runs on every exit path, including the early key-missing return, so the data
                // buttons are always re-enabled.
                IsStarted = false;
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Needs the full version. It writes one header line of display names, then one line per
        /// table row containing only the properties marked for export in ColumnsToExport.
        /// </summary>
        public async Task Export()
        {

            if (!LocalSettings.Current.ExportAvailable)
            {
                MessageBox.Show("To export you need to buy the full version.");
                return;
            }

            var dialog = new SaveFileDialog() { Filter = "CSV|*.csv" };
            if (dialog.ShowDialog() != true)
                return;

            // Created on the UI thread and closed in finally, even when the method returns early
            // because the delimiter is empty.
            ExportingDialog exportingDialog = null;
            var ok = false;
            try
            {

                Application.Current.Dispatcher.Invoke(() =>
                {
                    exportingDialog = new ExportingDialog();
                    exportingDialog.Show();
                });

                var csv = new StringBuilder();

                var exportdictionary = Properties.Settings.Default.ColumnsToExport;

                var exports = typeof(GPage).GetProperties().Where(p => exportdictionary.ContainsKey(p.Name) && exportdictionary[p.Name].Export).ToArray();
                var displayNames = exports.Select(p => exportdictionary[p.Name].DisplayName).ToArray();
                var delimiter = Properties.Settings.Default.DelimiterChar;
                if (delimiter == "")
                {
                    MessageBox.Show("Delimiter is empty");
                    return;
                }

                csv.AppendLine(string.Join(delimiter, displayNames));
                foreach (var p in Pages)
                {

                    // Replaces the delimiter with spaces, removes quotes and replaces line breaks,
                    // so every row keeps its column count on one line; with delimiter "," the
                    // value "Main St, 5" becomes "Main St  5".
                    var values = exports.Select(property => property.GetValue(p)?.ToString().Replace(delimiter, " ").Replace("\"", "").Replace("\n", " ") ?? "").ToList();

                    csv.AppendLine(string.Join(delimiter, values));

                }

                // Sending the rows to the store happens before the file is written, and its
                // failures are ignored, so the file is written either way.
                try
                {
                    if (Pages.Count > 0)
                        await SaveData(Pages.ToArray());
                } catch { }

                try
                {
                    using (var writer = new StreamWriter(dialog.FileName))
                    {
                        await writer.WriteAsync(csv.ToString());
                    }
                    // Set only after a successful write; the success message appears after the
                    // progress dialog has closed.
                    ok = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error");
                }
            }
            finally
            {
                if (exportingDialog != null)
                {
                    if (exportingDialog.IsVisible) Application.Current.Dispatcher.Invoke(() => exportingDialog.Close());
                }
            }
            if (ok) MessageBox.Show("Data Exported Successfully");

        }

        #endregion

        #region Load

        /// <summary>
        /// Applies the single proxy from settings, or turns proxies off. It runs at construction
        /// and again after the settings dialog closes.
        /// </summary>
        private void UpdateProxy()
        {
            try
            {
                if (Properties.Settings.Default.UseProxy)
                {
                    var proxy = new Proxy()
                    {
                        Host = Properties.Settings.Default.Host,
                        Port = Properties.Settings.Default.Port,
                        IsAuthenticationNeeded = Properties.Settings.Default.IsAuthenticationNeeded,
                        Password = Properties.Settings.Default.Password,
                        Username = Properties.Settings.Default.Username
                    };
                    ProxyHandler.SetProxies(new List<Proxy>(){proxy});
                }
                else
                {
                    ProxyHandler.DisableProxies();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, e.ToString());
            }
        }

        #endregion

        #region Other Handlers

        public void Settings()
        {
            var vm = new SettingsWindowViewModel();
            windowManager.ShowDialog(vm);
            UpdateProxy();
        }

        public void CopyingRowClipboardContent(DataGridRowClipboardEventArgs e)
        {
            // Empties the copied content when export is unavailable, so rows cannot be copied out
            // of the grid in that mode.
            if(!LocalSettings.Current.ExportAvailable)
                e.ClipboardRowContent.Clear();
        }

        public void ClearResults() => Pages.Clear();

        public void Closing()
        {
            // Writes back only the requests from the last 24 hours, which prunes older timestamps
            // from the saved settings.
            Properties.Settings.Default.LastDayRequests = LastDayRequestsTimes;
            Properties.Settings.Default.Save();
        }

        #endregion

        /// <summary>
        /// Builds one dictionary per page that maps every public GPage property name to its
        /// ToString value, or to null when the property is null.
        /// </summary>
        public Dictionary<string, string>[] GetPropertiesToValues(GPage[] data)
        {
            var properties = typeof(GPage).GetProperties();
            var rows = new List<Dictionary<string, string>>();
            foreach (var page in data)
            {
                var dictionary = new Dictionary<string, string>();
                foreach (var propertyInfo in properties)
                {
                    dictionary.Add(propertyInfo.Name, propertyInfo.GetValue(page)?.ToString());
                }
                rows.Add(dictionary);
            }

            return rows.ToArray();
        }

        /// <summary>
        /// Adds a UTC timestamp in invariant format and the Mac stored by CheckDemo to each row. It
        /// then sends the rows along with the field list, the "connectionString" connection string
        /// and the name "data".
        /// </summary>
        public async Task SaveData(GPage[] data)
        {
            var rows = GetPropertiesToValues(data);
            foreach(var item in rows)
            {
                item.Add("Date", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
                item.Add("MacAddress", Mac);
            }

            await WELNEVIOApi.SaveData(rows, LocalSettings.DefaultFields.Select(c => c.PropertyName).Concat(new[] { "Date", "MacAddress" }).ToArray(), System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ConnectionString, "data");

        }
    }
}
