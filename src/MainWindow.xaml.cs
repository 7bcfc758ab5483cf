/*
 * Runs a game launcher window. On load it starts looped background music and shows placeholder
 * rankings and notices, which are then replaced from the server's info API and notices file. It
 * then runs a patch check, and only after that starts a 15-second status poll. The patch check
 * reads a remote file list, skips files whose local copy already matches the expected MD5, and
 * downloads each remaining file as a zip into a temp folder before extracting it into the client
 * folder. _isUpdating blocks overlapping checks, and Start is enabled only once the progress bar
 * reaches 100.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalviBex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once from the app config key "ServerUrl". Every other URL is built by plain
        /// concatenation, so the configured value must end with "/" or the paths run together.
        /// </summary>
        private static readonly string SERVER_URL = ConfigurationManager.AppSettings["ServerUrl"];
        private static readonly string BASE_URL = SERVER_URL + "update/";
        /// <summary>
        /// Remote file list parsed by ParseManifest. Each entry names a zip under FILES_BASE_URL.
        /// </summary>
        private static readonly string FILELIST_URL = BASE_URL + "filelist.txt";
        private static readonly string FILES_BASE_URL = BASE_URL + "files/";
        /// <summary>
        /// Plain-text announcements, one per line, read by LoadNoticesAsync.
        /// </summary>
        private static readonly string NOTICES_URL = BASE_URL + "notices.txt";
        
        // Official URLs
        private static readonly string WEBSITE_URL = SERVER_URL;
        private const string DISCORD_URL = "https://discord.gg/examplecode";
        private static readonly string VOTE_URL = SERVER_URL + "vote.php";
        
        /// <summary>
        /// Resolved against the launcher's own base directory, so the launcher must sit in the
        /// client folder.
        /// </summary>
        private const string GAME_EXE = "engine.exe";
        private const string GAME_ARGS = "/kalserver";

        /// <summary>
        /// Shared client with a 30-second timeout. It is used for notices, rankings, the file list
        /// and the file downloads; the status poll creates its own shorter-lived client instead.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Recreated at the start of every CheckForUpdatesAsync call. Its token is passed to
        /// hashing, download and extraction.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True while CheckForUpdatesAsync runs. It stops re-entry from the Re-Check button, adds
        /// an exit prompt on close, and stops the status poll from enabling Start mid-update.
        /// </summary>
        private bool _isUpdating;
        private DispatcherTimer _statusTimer;
        private MediaPlayer _mediaPlayer;
        /// <summary>
        /// Toggled by the audio button and copied onto BgmPlayer.IsMuted.
        /// </summary>
        private bool _isMuted = false;

        public MainWindow()
        {
            InitializeComponent();
            
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Awaiting notices and then the patch check means the timer is created only after the
        /// check has finished, so polling starts late if patching takes long. The status and
        /// ranking calls are fire-and-forget and run alongside.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Play background looped BGM MP3
            PlayBackgroundMusic();

            // 2. Populate defaults instantly
            PopulateInitialDefaultData();

            // 3. Initial server status & live players API poll
            _ = CheckServerStatusAsync();
            
            // 4. Load top players dynamically
            _ = LoadTopPlayersAsync();

            // 5. Load dynamic announcements/notices
            await LoadNoticesAsync();

            // 6. Check game patcher updates
            await CheckForUpdatesAsync();

            // 7. Start background timer to refresh live status & players every 15 seconds
            _statusTimer = new DispatcherTimer();
            _statusTimer.Interval = TimeSpan.FromSeconds(15);
            // Each tick re-runs the full status check, including the TCP fallback, so a tick can
            // take up to about five seconds.
            _statusTimer.Tick += async (s, args) => await CheckServerStatusAsync();
            _statusTimer.Start();
        }

        private void BtnAudioToggle_Click(object sender, RoutedEventArgs e)
        {
            _isMuted = !_isMuted;
            if (BgmPlayer != null)
            {
                BgmPlayer.IsMuted = _isMuted;
                // The icon changes only when the player element exists, but _isMuted flips either
                // way.
                BtnAudioToggle.Content = _isMuted ? "🔇" : "🎵";
            }
        }

        private void BgmPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (BgmPlayer != null)
            {
                // Rewinding to zero and playing again on MediaEnded is what makes the music loop.
                BgmPlayer.Position = TimeSpan.Zero;
                BgmPlayer.Play();
            }
        }

        /// <summary>
        /// Plays a file next to the executable. If the file is missing, it is first written out
        /// from the embedded resource, so later runs reuse the copy on disk. Any failure, such as a
        /// read-only folder, just leaves the launcher silent.
        /// </summary>
        private void PlayBackgroundMusic()
        {
            try
            {
                string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bgm001.mp3");
                if (!File.Exists(localPath))
                {
                    using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("JalviBex.bgm001.mp3"))
                    {
                        if (stream != null)
                        {
                            using (var fileStream = File.Create(localPath))
                            {
                                stream.CopyTo(fileStream);
                            }
                        }
                    }
                }

                // Checked again because the resource may be absent, in which case no file was
                // created.
                if (BgmPlayer != null && File.Exists(localPath))
                {
                    BgmPlayer.Source = new Uri(localPath, UriKind.Absolute);
                    BgmPlayer.Volume = 0.50;
                    BgmPlayer.Play();
                }
            }
            catch
            {
                // Ignore audio playback errors
            }
        }

        /// <summary>
        /// Two-stage probe whose result is applied to the badge on the UI thread. Stage one asks
        /// the JSON info endpoint with a 3-second timeout. If that fails for any reason, including
        /// bad JSON, stage two opens a TCP connection to the server host on port 30000 and counts
        /// the server as online if it connects within 2 seconds. Player count comes only from the
        /// JSON path.
        /// </summary>
        public async Task CheckServerStatusAsync()
        {
            bool isOnline = false;
            int onlinePlayers = 0;
            long latencyMs = 0;

            // Latency is the time to the full JSON response, or the time the TCP attempt took in
            // the fallback.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                {
                    // Query live API statistics endpoint
                    string jsonStr = await http.GetStringAsync(SERVER_URL + "api/server_info.php");
                    sw.Stop();
                    latencyMs = sw.ElapsedMilliseconds;

                    JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                    var dataDict = jsonSerializer.Deserialize<Dictionary<string, object>>(jsonStr);
                    
                    if (dataDict != null)
                    {
                        // 1. Check status
                        if (dataDict.ContainsKey("status"))
                        {
                            string statusVal = dataDict["status"]?.ToString();
                            // Only the text "Online", in any letter case, counts as online. Any
                            // other status value, or a null one, marks the server offline.
                            isOnline = (statusVal != null && statusVal.Equals("Online", StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            // A reply with no status key still proves the endpoint answered, so it
                            // is treated as online.
                            isOnline = true;
                        }

                        // 2. Check online players
                        if (dataDict.ContainsKey("players"))
                        {
                            // "players" takes precedence over "online_players". A value that does
                            // not parse leaves the count at 0, which later shows the plain "SERVER
                            // ONLINE" text.
                            int.TryParse(dataDict["players"]?.ToString(), out onlinePlayers);
                        }
                        else if (dataDict.ContainsKey("online_players"))
                        {
                            int.TryParse(dataDict["online_players"]?.ToString(), out onlinePlayers);
                        }
                    }
                }
            }
            catch
            {
                // Fallback ping check via direct TCP port
                sw.Restart();
                try
                {
                    using (var tcp = new System.Net.Sockets.TcpClient())
                    {
                        // ConnectAsync is raced against a 2-second delay instead of being given a
                        // timeout. If the delay wins, the socket is disposed on leaving the using
                        // block.
                        var connectTask = tcp.ConnectAsync(new Uri(SERVER_URL).Host, 30000);
                        var timeoutTask = Task.Delay(2000);
                        var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                        sw.Stop();
                        latencyMs = sw.ElapsedMilliseconds;
                        // Both conditions are needed. WhenAny also returns a connect task that
                        // faulted, and in that case tcp.Connected is false.
                        isOnline = (completedTask == connectTask && tcp.Connected);
                    }
                }
                catch
                {
                    isOnline = false;
                }
            }

            // Invoke runs the UI changes synchronously on the dispatcher, so this works whichever
            // thread the await resumed on.
            Dispatcher.Invoke(() =>
            {
                if (isOnline)
                {
                    // Beautiful Cyan theme for online status
                    StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00F5D4"));
                    StatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2806B6D4"));
                    StatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6600F0FF"));

                    if (onlinePlayers > 0)
                    {
                        // For example, a reply with players 37 shows "ONLINE • 37 PLAYERS".
                        TxtServerStatus.Text = $"ONLINE • {onlinePlayers} PLAYERS";
                    }
                    else
                    {
                        TxtServerStatus.Text = "SERVER ONLINE";
                    }
                    
                    TxtServerStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00F0FF"));
                    if (latencyMs > 0)
                    {
                        TxtLatency.Text = $"{latencyMs}ms";
                    }
                    else
                    {
                        TxtLatency.Text = "24ms";
                    }
                    TxtLatency.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A5F3FC"));
                    
                    // Being online alone does not enable Start. It also needs no update to be
                    // running and the patch progress to have reached 100. Otherwise a poll tick
                    // would unlock the game during or after a failed patch.
                    if (!_isUpdating && MainProgressBar.Value >= 100)
                    {
                        BtnStartGame.IsEnabled = true;
                    }
                }
                else
                {
                    // Beautiful Rose/Pink theme for offline status
                    StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F43F5E"));
                    StatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#28F43F5E"));
                    StatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66F43F5E"));
                    TxtServerStatus.Text = "SERVER OFFLINE";
                    TxtServerStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FB7185"));
                    TxtLatency.Text = "-- ms";
                    TxtLatency.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDA4AF"));
                    // The offline branch always disables Start, even after a completed patch,
                    // until a later tick sees the server online again.
                    BtnStartGame.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Fills both lists with fixed sample entries so the panels are not blank while network
        /// calls are pending. LoadTopPlayersAsync and LoadNoticesAsync later replace both
        /// ItemsSource values.
        /// </summary>
        private void PopulateInitialDefaultData()
        {
            try
            {
                // Default Top Players Demo
                var defaultPlayers = new List<PlayerViewModel>
                {
                    new PlayerViewModel { Rank = 1, Name = "<Cp>AlphaKing", ClassName = "Knight / Lord", Level = 99, Reborn = 5, IsOnline = true },
                    new PlayerViewModel { Rank = 2, Name = "<L>ShadowDragon", ClassName = "Archer / Hawk", Level = 99, Reborn = 4, IsOnline = true },
                    new PlayerViewModel { Rank = 3, Name = "<Sr>Valkyrie", ClassName = "Mage / Saint", Level = 98, Reborn = 3, IsOnline = true },
                    new PlayerViewModel { Rank = 4, Name = "<C>Asura", ClassName = "Shaman / Reaper", Level = 97, Reborn = 2, IsOnline = false },
                    new PlayerViewModel { Rank = 5, Name = "<S>Warlord", ClassName = "Knight / Commander", Level = 95, Reborn = 1, IsOnline = true }
                };
                
                TopPlayersItemsControl.ItemsSource = defaultPlayers;

                // Default Notices Demo to avoid blank left panel on first load
                var defaultNotices = new List<NoticeItemViewModel>
                {
                    new NoticeItemViewModel
                    {
                        Category = "NOTICE",
                        Date = DateTime.Now.ToString("yyyy-MM-dd"),
                        Title = "Welcome to Starfall KalOnline!",
                        Description = "Experience high-performance 120 FPS gameplay and custom anti-cheat protection."
                    },
                    new NoticeItemViewModel
                    {
                        Category = "EVENT",
                        Date = DateTime.Now.ToString("yyyy-MM-dd"),
                        Title = "Weekend 2x EXP & Drop Event",
                        Description = "Enjoy double experience points and increased item drop rates all weekend!"
                    }
                };
                
                NoticesItemsControl.ItemsSource = defaultNotices;
            }
            catch { }
        }

        /// <summary>
        /// Draws the bar by hand: the fill and glow widths are set to the value's share of the
        /// track width, clamped to 0–100. For example, a value of 45 on a 300-pixel track gives 135
        /// pixels and "45%".
        /// </summary>
        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                double ratio = MainProgressBar.Value / 100.0;
                if (ratio < 0) ratio = 0;
                if (ratio > 1) ratio = 1;
                
                double barTotalWidth = ProgressBarRoot.ActualWidth;
                // Before layout, ActualWidth is 0, so a fixed width of 260 is used in its place.
                if (barTotalWidth <= 0) barTotalWidth = 260.0;
                
                double fillWidth = barTotalWidth * ratio;
                ProgressFill.Width = fillWidth;
                ProgressGlow.Width = fillWidth;
                
                // The cast truncates, so 99.9 shows as "99%".
                TxtProgressPercent.Text = string.Format("{0}%", (int)(ratio * 100));
            }
            catch { }
        }

        /// <summary>
        /// Builds up to five rows from the "top_players" array of the same info endpoint, then pads
        /// with placeholder rows to exactly five. Any network or parse failure leaves whatever rows
        /// were collected and still pads.
        /// </summary>
        private async Task LoadTopPlayersAsync()
        {
            List<PlayerViewModel> playersList = new List<PlayerViewModel>();
            try
            {
                string jsonStr = await _httpClient.GetStringAsync(SERVER_URL + "api/server_info.php");
                JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                var dataDict = jsonSerializer.Deserialize<Dictionary<string, object>>(jsonStr);
                
                if (dataDict != null && dataDict.ContainsKey("top_players"))
                {
                    // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
                    // Dictionary<string, object>, hence these casts. Anything else is silently
                    // skipped.
                    var topArray = dataDict["top_players"] as System.Collections.ArrayList;
                    if (topArray != null)
                    {
                        int rankCounter = 1;
                        foreach (var item in topArray)
                        {
                            // The counter only advances for entries with a name. So five named
                            // players are always taken, even if unnamed entries come first.
                            if (rankCounter > 5) break;
                            var playerInfo = item as Dictionary<string, object>;
                            if (playerInfo != null)
                            {
                                string name = playerInfo.ContainsKey("name") ? playerInfo["name"]?.ToString() : "";
                                // "class_name" wins over "class". A key that is missing or empty
                                // falls back to "Warrior".
                                string cls = playerInfo.ContainsKey("class_name") ? playerInfo["class_name"]?.ToString() : (playerInfo.ContainsKey("class") ? playerInfo["class"]?.ToString() : "Warrior");
                                int lvl = 0;
                                if (playerInfo.ContainsKey("level")) int.TryParse(playerInfo["level"]?.ToString(), out lvl);
                                
                                int reb = 0;
                                if (playerInfo.ContainsKey("reborn")) int.TryParse(playerInfo["reborn"]?.ToString(), out reb);
                                else if (playerInfo.ContainsKey("reborns")) int.TryParse(playerInfo["reborns"]?.ToString(), out reb);
                                
                                bool isOn = false;
                                // bool.TryParse accepts only true/false text. A JSON 1 or "yes"
                                // leaves the player shown offline.
                                if (playerInfo.ContainsKey("online")) bool.TryParse(playerInfo["online"]?.ToString(), out isOn);
                                else if (playerInfo.ContainsKey("is_online")) bool.TryParse(playerInfo["is_online"]?.ToString(), out isOn);
                                
                                if (!string.IsNullOrEmpty(name))
                                {
                                    playersList.Add(new PlayerViewModel
                                    {
                                        Rank = rankCounter++,
                                        Name = PlayerViewModel.FormatTaggedName(name, reb),
                                        ClassName = string.IsNullOrEmpty(cls) ? "Warrior" : cls,
                                        Level = lvl,
                                        Reborn = reb,
                                        IsOnline = isOn
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Fill with beautiful placeholders until list has 5 items
            while (playersList.Count < 5)
            {
                // Ranks continue from the real entries. With two players found, placeholders get
                // ranks 3, 4 and 5.
                int nextRank = playersList.Count + 1;
                playersList.Add(new PlayerViewModel
                {
                    Rank = nextRank,
                    Name = "[Top Rank Open]",
                    ClassName = "KalOnline Hero",
                    Level = 0,
                    Reborn = 0,
                    IsOnline = false
                });
            }

            // Set after the awaits. This runs on the UI thread because the awaits resume on the
            // context captured from Window_Loaded.
            TopPlayersItemsControl.ItemsSource = playersList;
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws unless the left button is down, which is why only left clicks
                // start a drag.
                DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The prompt only asks the user. Choosing Yes closes the window without touching _cts.
            if (_isUpdating)
            {
                var res = MessageBox.Show("An update is currently in progress. Are you sure you want to exit?", 
                    "Cancel Update", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.No) return;
            }
            this.Close();
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            // On .NET Framework, Process.Start with a URL goes through the shell and opens the
            // default browser.
            try { Process.Start(WEBSITE_URL); }
            catch (Exception ex) { MessageBox.Show("Could not open website: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(DISCORD_URL); }
            catch (Exception ex) { MessageBox.Show("Could not open Discord: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void VoteButton_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(VOTE_URL); }
            catch (Exception ex) { MessageBox.Show("Could not open vote page: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void RecheckButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked here as well as inside CheckForUpdatesAsync, so a click during an update
            // does nothing.
            if (_isUpdating) return;
            await CheckForUpdatesAsync();
        }

        private void StartGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string gameExePath = Path.Combine(currentDir, GAME_EXE);

                if (!File.Exists(gameExePath))
                {
                    MessageBox.Show("Could not find 'engine.exe' in client folder!\nPath: " + gameExePath, 
                        "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The working directory is set to the client folder so the game finds its files by
                // relative path. The launcher closes only after Process.Start returns without
                // throwing.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = gameExePath,
                    Arguments = GAME_ARGS,
                    WorkingDirectory = currentDir,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to launch game: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each line of the notices file has the form category&amp;date&amp;title&amp;description.
        /// For example, "event&amp;Sat&amp;Double drops&amp;Line one\nLine two" becomes an EVENT
        /// notice whose description spans two lines.
        /// </summary>
        private async Task LoadNoticesAsync()
        {
            var noticesList = new List<NoticeItemViewModel>();

            try
            {
                string noticesContent = await _httpClient.GetStringAsync(NOTICES_URL);
                // Splitting on both CR and LF with empty entries removed handles both line-ending
                // styles and skips blank lines.
                string[] lines = noticesContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string rawLine in lines)
                {
                    // Splitting into at most four parts keeps any further "&" inside the
                    // description.
                    string[] parts = rawLine.Split(new[] { '&' }, 4);
                    if (parts.Length >= 4)
                    {
                        string cat = parts[0].Trim().ToUpper();
                        string date = parts[1].Trim();
                        string title = parts[2].Trim();
                        string description = parts[3].Trim().Replace("\\n", Environment.NewLine);
                        
                        // Only three categories are kept, compared after upper-casing. Anything
                        // else, including a blank one, shows as UPDATE.
                        if (cat != "EVENT" && cat != "NOTICE" && cat != "UPDATE") cat = "UPDATE";

                        noticesList.Add(new NoticeItemViewModel
                        {
                            Category = cat,
                            Date = date,
                            Title = title,
                            Description = description
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(rawLine.Trim()))
                    {
                        // A line without four fields still appears, as a generic announcement
                        // dated today that shows the whole line.
                        noticesList.Add(new NoticeItemViewModel
                        {
                            Category = "NOTICE",
                            Date = DateTime.Now.ToString("yyyy-MM-dd"),
                            Title = "Announcement",
                            Description = rawLine.Trim()
                        });
                    }
                }
            }
            catch { }

            // An empty file or a failed request falls back to a single welcome notice, so the
            // panel is never empty.
            if (noticesList.Count == 0)
            {
                noticesList.Add(new NoticeItemViewModel
                {
                    Category = "NOTICE",
                    Date = DateTime.Now.ToString("yyyy-MM-dd"),
                    Title = "Welcome to Starfall KalOnline!",
                    Description = "Experience high-performance 120 FPS gameplay and custom anti-cheat protection."
                });
            }

            // Binding to ItemsControl
            Dispatcher.Invoke(() => NoticesItemsControl.ItemsSource = noticesList);
        }

        /// <summary>
        /// The ordering matters here. The guard and flag come first; the UI is reset so Start stays
        /// off; the file list is fetched and parsed; files are filtered on the thread pool; the
        /// rest are downloaded and extracted. Start is re-enabled only on the three success paths.
        /// After a cancel or an error it stays disabled until a later check succeeds.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            if (_isUpdating) return;
            _isUpdating = true;
            BtnStartGame.IsEnabled = false;
            TxtStatus.Text = "Checking for client updates...";
            TxtSpeed.Text = "0.00 MB/s";
            MainProgressBar.Value = 0;
            TxtProgressPercent.Text = "0%";
            _cts = new CancellationTokenSource();

            try
            {
                string manifestContent = await _httpClient.GetStringAsync(FILELIST_URL);
                List<FileUpdateInfo> allFiles = ParseManifest(manifestContent);

                // An empty or unparsable list is treated as "nothing to update", not as an error.
                if (allFiles.Count == 0)
                {
                    TxtStatus.Text = "Client is up to date!";
                    MainProgressBar.Value = 100;
                    TxtProgressPercent.Text = "100%";
                    BtnStartGame.IsEnabled = true;
                    _isUpdating = false;
                    return;
                }

                TxtStatus.Text = "Verifying client files...";
                
                // Hashing can read large files, so it runs off the UI thread. The await resumes on
                // the UI thread, so the following UI updates are direct.
                List<FileUpdateInfo> updateQueue = await Task.Run(() => FilterUpdateQueue(allFiles, _cts.Token));

                if (updateQueue.Count == 0)
                {
                    TxtStatus.Text = "Client is up to date! Ready to play.";
                    MainProgressBar.Value = 100;
                    TxtProgressPercent.Text = "100%";
                    BtnStartGame.IsEnabled = true;
                    _isUpdating = false;
                    return;
                }

                // Download & extract files
                await ProcessUpdateQueueAsync(updateQueue, _cts.Token);

                Dispatcher.Invoke(() =>
                {
                    TxtStatus.Text = "All updates installed successfully! Ready to play.";
                    MainProgressBar.Value = 100;
                    TxtProgressPercent.Text = "100%";
                    TxtSpeed.Text = "0.00 MB/s";
                    BtnStartGame.IsEnabled = true;
                });
            }
            catch (OperationCanceledException)
            {
                Dispatcher.Invoke(() => TxtStatus.Text = "Update canceled by user.");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    TxtStatus.Text = "Update Error: Click 'Re-Check Files' to retry.";
                    MessageBox.Show("Update failed: " + ex.Message + "\n\nPlease check your internet connection or click Re-Check Files.", 
                        "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                // Cleared on every exit path, including the early returns that already cleared it.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Each non-comment line is split on commas if it has any, otherwise on spaces and tabs. It
        /// must have at least three fields: path, and then size and MD5 in either order. For
        /// example, "data/a.pak,1024,H1" and "data/a.pak H1 1024" both give size 1024, hash "h1",
        /// zip "data/a.pak.zip" and target "data/a.pak".
        /// </summary>
        private List<FileUpdateInfo> ParseManifest(string manifestContent)
        {
            var list = new List<FileUpdateInfo>();
            string[] lines = manifestContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;

                // The comma split keeps empty fields, so "a,,1024,h" has an empty second field,
                // gets size 1024, and its hash is left empty.
                string[] parts = line.Contains(",") ? line.Split(',') : line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    string filePath = parts[0].Trim().Replace('\\', '/');
                    string partB = parts[1].Trim().ToLower();
                    string partC = parts[2].Trim().ToLower();

                    string md5;
                    long size = 0;

                    // The field that parses as a number is taken as the size and the other as the
                    // hash. If neither parses, the second field is the hash and the size is 0,
                    // which drops the entry out of byte-based progress.
                    if (long.TryParse(partB, out size))
                    {
                        // Size,MD5 format
                        md5 = partC;
                    }
                    else if (long.TryParse(partC, out size))
                    {
                        // MD5,Size format
                        md5 = partB;
                    }
                    else
                    {
                        md5 = partB;
                        size = 0;
                    }

                    // Zip file naming convention: original path + .zip
                    string zipPath = filePath;
                    // An entry already ending in ".zip" keeps its name. Its target is then the
                    // path without ".zip", so "pack.zip" installs as "pack".
                    if (!zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        zipPath += ".zip";
                    }

                    // Target file: original path without .zip extension
                    string targetPath = zipPath.Substring(0, zipPath.Length - 4);

                    list.Add(new FileUpdateInfo
                    {
                        ZipRelativePath = zipPath,
                        TargetRelativePath = targetPath,
                        ExpectedMd5 = md5,
                        ExpectedSize = size
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the cached hash file as path=md5 lines into a case-insensitive map. The split is
        /// at the first "=". Lines starting with "=" or "#" are ignored, and a later duplicate path
        /// overwrites an earlier one. A read error keeps whatever was parsed before it.
        /// </summary>
        private Dictionary<string, string> LoadLocalManifest(string baseDir)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string manifestPath = Path.Combine(baseDir, "local_manifest.dat");
            if (File.Exists(manifestPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(manifestPath);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;
                        int idx = trimmed.IndexOf('=');
                        if (idx > 0)
                        {
                            string path = trimmed.Substring(0, idx).Trim();
                            string md5 = trimmed.Substring(idx + 1).Trim().ToLower();
                            dict[path] = md5;
                        }
                    }
                }
                catch { }
            }
            return dict;
        }

        /// <summary>
        /// Rewrites the whole file from the map. A failed write is ignored, so the next run simply
        /// hashes those files again.
        /// </summary>
        private void SaveLocalManifest(string baseDir, Dictionary<string, string> dict)
        {
            try
            {
                string manifestPath = Path.Combine(baseDir, "local_manifest.dat");
                var sb = new StringBuilder();
                foreach (var kvp in dict)
                {
                    sb.AppendLine(kvp.Key + "=" + kvp.Value);
                }
                File.WriteAllText(manifestPath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// For each file-list entry: a missing target is queued; an entry whose cached hash equals
        /// the expected hash is skipped without reading the file; otherwise the file is hashed and
        /// queued on mismatch. Matching results are added to the cache, and the cache is saved once
        /// at the end.
        /// </summary>
        private List<FileUpdateInfo> FilterUpdateQueue(List<FileUpdateInfo> allFiles, CancellationToken ct)
        {
            var queue = new List<FileUpdateInfo>();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var localManifest = LoadLocalManifest(baseDir);

            foreach (var item in allFiles)
            {
                // Cancellation is checked once per entry, so a single large file being hashed is
                // not interrupted.
                ct.ThrowIfCancellationRequested();
                string localTargetFilePath = Path.Combine(baseDir, item.TargetRelativePath);
                
                if (!File.Exists(localTargetFilePath))
                {
                    queue.Add(item);
                    continue;
                }

                // ULTRA FAST LOAD: Check if cached MD5 matches! No file reading required.
                if (localManifest.TryGetValue(item.TargetRelativePath, out string cachedMd5) && 
                    String.Equals(cachedMd5, item.ExpectedMd5, StringComparison.OrdinalIgnoreCase))
                {
                    // Because the cache is trusted here, a file changed locally after its hash was
                    // cached is not re-read while the expected hash stays the same.
                    continue;
                }

                // Fallback: Full MD5 calculation for files without cache tag (only runs once)
                string md5 = CalculateMD5(localTargetFilePath);
                // The comparison ignores case, so lowercase hashes from CalculateMD5 match
                // uppercase ones in the list.
                if (!String.Equals(md5, item.ExpectedMd5, StringComparison.OrdinalIgnoreCase))
                {
                    // Mismatched files are not removed from the cache map. They are corrected
                    // after extraction in ProcessUpdateQueueAsync.
                    queue.Add(item);
                }
                else
                {
                    // Save to cache for ultra-fast loading next time
                    localManifest[item.TargetRelativePath] = item.ExpectedMd5;
                }
            }

            // Save updated manifest
            SaveLocalManifest(baseDir, localManifest);
            
            return queue;
        }

        /// <summary>
        /// Downloads each queued zip in order into a temp folder, reporting speed and progress. It
        /// then extracts the zip on the thread pool, records the new hash in the cache file and
        /// deletes the zip. The cache is saved after every file, so an interrupted run keeps what
        /// it finished. Any HTTP or extraction failure propagates to CheckForUpdatesAsync.
        /// </summary>
        private async Task ProcessUpdateQueueAsync(List<FileUpdateInfo> queue, CancellationToken ct)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string tempDir = Path.Combine(Path.GetTempPath(), "RennoTix_Launcher_Temp");
            var localManifest = LoadLocalManifest(baseDir);

            // Clean up any abandoned temp directories from previous runs
            try 
            {
                // Removes a folder inside the client directory left from earlier runs. Downloads
                // now go to a fixed folder under the system temp path.
                string oldTempFolder = Path.Combine(baseDir, "_temp_updates");
                if (Directory.Exists(oldTempFolder)) Directory.Delete(oldTempFolder, true);
            }
            catch { }

            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

            long totalBytesToDownload = 0;
            // This is the sum of the sizes from the file list, the only source for the progress
            // denominator.
            foreach (var item in queue) totalBytesToDownload += item.ExpectedSize;

            long totalBytesDownloaded = 0;

            for (int i = 0; i < queue.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = queue[i];
                
                // The URL path is EXACTLY the ZipRelativePath (the file IS already a .zip file!)
                string url = FILES_BASE_URL + item.ZipRelativePath;
                // Only the file name is kept. Two entries with the same name in different folders
                // share one temp path, which works because each zip is extracted and deleted
                // before the next download starts.
                string tempZipPath = Path.Combine(tempDir, Path.GetFileName(item.ZipRelativePath));

                // Invoke is synchronous, so the closure reads i and item before the loop moves on.
                Dispatcher.Invoke(() => TxtStatus.Text = string.Format("Downloading ({0}/{1}): {2}", i + 1, queue.Count, item.TargetRelativePath));

                // ResponseHeadersRead lets the body be streamed in 8 KB chunks, so progress can be
                // reported during the download.
                using (HttpResponseMessage response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        long bytesReadSinceUpdate = 0;
                        DateTime lastSpeedUpdate = DateTime.Now;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            totalBytesDownloaded += bytesRead;
                            bytesReadSinceUpdate += bytesRead;

                            double timeElapsed = (DateTime.Now - lastSpeedUpdate).TotalSeconds;
                            // UI updates are throttled to at most one per half second. Chunks
                            // arriving in between only add to the counters.
                            if (timeElapsed >= 0.5)
                            {
                                // Speed in MB/s for the window since the last update. For example,
                                // 1,048,576 bytes over 0.5 s gives 2.00 MB/s.
                                double speed = (bytesReadSinceUpdate / (1024.0 * 1024.0)) / timeElapsed;
                                // Progress is by bytes when sizes are known, for example 30 MB of
                                // 120 MB gives 25%. If all sizes are 0, it is by file count
                                // instead, so file 1 of 4 shows 25%.
                                double progressPercent = (totalBytesToDownload > 0) 
                                    ? ((double)totalBytesDownloaded / totalBytesToDownload * 100) 
                                    : ((double)(i + 1) / queue.Count * 100);

                                Dispatcher.Invoke(() =>
                                {
                                    TxtSpeed.Text = string.Format("{0:0.00} MB/s", speed);
                                    // Capped at 100 because the sizes in the list may be smaller
                                    // than the bytes actually received.
                                    MainProgressBar.Value = Math.Min(100, progressPercent);
                                    TxtProgressPercent.Text = string.Format("{0}%", (int)Math.Min(100, progressPercent));
                                });

                                lastSpeedUpdate = DateTime.Now;
                                bytesReadSinceUpdate = 0;
                            }
                        }
                    }
                }

                Dispatcher.Invoke(() => TxtStatus.Text = "Extracting: " + item.TargetRelativePath);
                
                // Passing ct only stops the extraction from starting if cancellation is already
                // requested. Once running, it is not interrupted.
                await Task.Run(() =>
                {
                    ExtractZipSafely(tempZipPath, baseDir, item.TargetRelativePath);
                }, ct);

                // Cache the successfully updated/verified file's MD5
                localManifest[item.TargetRelativePath] = item.ExpectedMd5;
                // Recorded only after extraction succeeded, so a failed file is hashed and fetched
                // again on the next check.
                SaveLocalManifest(baseDir, localManifest);

                // Temp cleanup failures are ignored and do not fail the update.
                try { if (File.Exists(tempZipPath)) File.Delete(tempZipPath); } catch { }
            }

            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }

        /// <summary>
        /// Writes every named entry of the zip to one target file, so if there are several entries
        /// the last one remains. A directory entry has an empty Name and is skipped. The whole
        /// open-and-extract pass is tried up to three times, one second apart, and the last failure
        /// is rethrown.
        /// </summary>
        private void ExtractZipSafely(string zipPath, string baseDir, string targetRelPath)
        {
            // Full target file path
            string targetFilePath = Path.GetFullPath(Path.Combine(baseDir, targetRelPath));

            // Target must stay inside the client folder
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator makes the prefix test exact. With base "C:\Game\", a path
            // like "C:\GameX\a.dll" fails it, and "..\a.dll" resolves to "C:\a.dll" and throws.
            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFullPath += Path.DirectorySeparatorChar;
            }
            if (!targetFilePath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("File list entry points outside the client folder: " + targetRelPath);
            }
            
            // Create parent directories if missing
            string dir = Path.GetDirectoryName(targetFilePath);
            // Parent folders for nested targets such as "data/maps/x.dat" are created before
            // extracting.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Retry mechanism to handle file locking (if game is open or server was just shut down)
            for (int retry = 1; retry <= 3; retry++)
            {
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            if (String.IsNullOrEmpty(entry.Name)) continue;

                            try
                            {
                                // The second argument overwrites any existing copy of the target.
                                entry.ExtractToFile(targetFilePath, true);
                            }
                            catch (IOException)
                            {
                                // Smart file lock bypass: if the file is locked, try renaming it to .old.
                                string oldFile = targetFilePath + ".old";
                                // If the target cannot be overwritten, the existing file is moved
                                // to a ".old" copy, replacing any earlier one, so the new file can
                                // be written at the original path. If the move fails, the second
                                // extract throws and the outer retry takes over.
                                try
                                {
                                    if (File.Exists(oldFile)) File.Delete(oldFile);
                                    File.Move(targetFilePath, oldFile);
                                }
                                catch { }
                                
                                // Extract again after locked file is moved
                                entry.ExtractToFile(targetFilePath, true);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // Access errors get the same move-aside-and-retry handling as I/O
                                // errors.
                                string oldFile = targetFilePath + ".old";
                                try
                                {
                                    if (File.Exists(oldFile)) File.Delete(oldFile);
                                    File.Move(targetFilePath, oldFile);
                                }
                                catch { }
                                
                                entry.ExtractToFile(targetFilePath, true);
                            }
                        }
                    }
                    break; // Success! Break the retry loop
                }
                catch (Exception)
                {
                    // Failures from the first two attempts are swallowed. The third is rethrown
                    // and reaches CheckForUpdatesAsync as an update error.
                    if (retry == 3) throw; // Throw after 3 failed retries
                    // This blocks the thread-pool thread that runs the extraction, not the UI
                    // thread.
                    Thread.Sleep(1000); // Wait 1 second before retry
                }
            }
        }

        /// <summary>
        /// Streams the file through MD5 and returns the 16-byte digest as 32 lowercase hex
        /// characters, the form stored in the cache file and compared with the file list.
        /// </summary>
        private string CalculateMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
