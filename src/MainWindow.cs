/*
 * Builds and runs the main window entirely in code. The constructor sets size and a borderless
 * frame, creates the engine over the shared peer and task lists, builds the three layout rows and
 * the overlay cards in a fixed order, then starts timers, loads the config and hooks keyboard and
 * close handling. Engine events go through Post, so UI methods run from the dispatcher queue. On
 * close, unfinished tasks trigger an in-app confirm card; once confirmed, the window rectangle is
 * recorded and the config is written. The public Auto and Shot methods drive the same UI paths on
 * timers for self-checks and screenshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Windows.Media.Animation;

namespace FileLinkUI {
    public partial class MainWindow : Window {

        // ---------- 配色（直接沿用设计稿 tokens CSS）----------
        const string CBg     = "#FF0A0E15";
        /// <summary>
        /// ARGB hex strings that are turned into brushes through Hex, the way CBg becomes the
        /// window background in the constructor.
        /// </summary>
        const string CTitle  = "#FF0B0F16";
        const string CPanel  = "#FF111722";
        const string CPanel2 = "#FF161D2B";
        const string CLine   = "#FF1D2534";
        const string CLineLit= "#FF2C3850";
        const string CText   = "#FFE9EFF9";
        const string CDim    = "#FF94A0B5";
        const string CMute   = "#FF616C82";
        const string CAccent = "#FF4D9CFF";
        const string CSignal = "#FF22E3A6";
        const string CWarn   = "#FFFFB02E";
        const string CDanger = "#FFFF5D6C";

        // 房间码字母表：去掉易混的 I/O/0/1
        const string RoomAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        // ---------- 顶层布局 ----------
        Grid root;                       // titlebar / body / statusbar / config
        Grid body;
        ColumnDefinition peerCol;
        StackPanel peerPanel;
        TextBlock peerCount;
        TextBlock lkState, lkElapsed;
        TextBlock lkPeerName, lkPeerSub, lkLocalSub;
        TextBlock lkPeerInitial;
        Border lkNodeRing;
        Ellipse lkNodePulse;
        TextBlock lkSpeed, lkTraffic, lkLatency, lkTicker;
        Border lkDot;
        Border lkHangup;
        Spark spark;

        // ---------- 中间区：连接舞台 ----------
        Grid linkGate, linkFoot, linkContent;
        Grid gateConfirm, gateProg, gateFail, gateNone;
        TextBlock gateNTitle, gateNSub, gateNInit, gateNName, gateNRightSub;
        TextBlock gateCInit, gateCName, gateCSub, gateCHint;
        TextBlock gatePInit, gatePName, gatePStep, gatePPct, gatePSub;
        TextBlock gateFInit, gateFName, gateFSub, gateFMsg;
        Border gateBarFill;
        Border gateOk;
        Grid gateBarTrack;
        /// <summary>
        /// Both arrays get exactly three slots when the window is constructed, so any index outside
        /// 0..2 throws.
        /// </summary>
        Border[] gateChips = new Border[3];
        TextBlock[] gateChipLabels = new TextBlock[3];
        TextBlock gateOkLabel;
        readonly List<TextBlock> gateLocalSubs = new List<TextBlock>();
        string gateLocalIp;
        /// <summary>
        /// Compared with the id carried by RemoteEngEvt to decide whether a remote close concerns
        /// the link currently being built.
        /// </summary>
        string gatePeer;
        /// <summary>
        /// While true, RemoteEngEvt leaves the peer selection alone. A remote close for gatePeer
        /// with no ready link ends the attempt through FinishConnect(false, ...).
        /// </summary>
        bool gateBusy=false;
        bool gateFailShown=false;
        bool gateRemote=false;   // true = 对方发来的连接请求，等我确认（不是我主动发起）
        DateTime gateSince;
        double gateShown=0;
        TextBlock myName;
        ScrollViewer taskScroll;
        StackPanel taskPanel;
        Border taskCard;
        TextBlock taskCount, taskPeerLabel;
        string filter = "all";
        List<Border> filterPills = new List<Border>();
        List<string> filterKeys = new List<string>();
        List<TextBlock> filterLabels = new List<TextBlock>();
        Border toastBorder;
        TextBlock toastText;
        DispatcherTimer toastTimer;
        DispatcherTimer animTimer;
        Grid configMask;
        Grid settingsMask;
        Grid infoMask;
        StackPanel settingsStack;
        TextBlock infoTitle, infoBody;
        Border infoAlt;
        TextBlock infoAltLabel;
        Action infoAltAction;
        TextBox cfgServer, cfgRoom, cfgName, cfgDir;
        StackPanel cfgServerRow;
        TextBlock statusLeft, statusRight;
        TextBlock stOut, stIn, stFail;

        // ---------- 运行期弹窗：拟接收 ----------
        Grid offerMask;
        TextBlock offerTitle, offerSub;
        Xfer offerTask;

        // ---------- 自绘弹窗：应用内的提问/告知卡片（明暗跟随皮肤，替代系统风格弹窗）----------
        Grid askMask;
        Border askCard, askOk, askCancel, askIconRing;
        TextBlock askTitle, askBody, askHint, askOkLabel, askCancelLabel, askIconGlyph;
        Action askOnOk;
        /// <summary>
        /// The exit card's OK delegate is the only shown place that sets this, just before it calls
        /// Close again, so the second Closing pass skips the task count.
        /// </summary>
        bool exitConfirmed;           // 退出是否已确认过，避免重复弹窗

        string CfgPath;
        string lastPickDir = "";
        List<Xfer> offerBatch = new List<Xfer>();
        TextBlock roomLabel;
        TextBlock meSub;
        /// <summary>
        /// Set in Closing only when WindowState is Normal, for example "100,80,1160,760". Closing
        /// while maximized or minimized leaves the earlier value for WriteCfg.
        /// </summary>
        string winRect = "";   // 上次窗口位置/大小 "X,Y,W,H"，下次启动沿用

        // ---------- 业务 ----------
        Engine engine;
        /// <summary>
        /// These list instances are handed to the Engine constructor in InitEngine; reassigning the
        /// fields later would not change what the engine was given.
        /// </summary>
        List<Peer> peers;
        List<Xfer> tasks;
        List<RowRef> rowRefs = new List<RowRef>();
        List<TextBlock> peerRates = new List<TextBlock>();
        List<string> tickerLog = new List<string>();
        /// <summary>
        /// -1 means nothing is selected. RemoteEngEvt checks 0 &lt;= sel &lt; peers.Count before it
        /// indexes peers with it.
        /// </summary>
        int sel = -1;               // 当前选中节点在 peers 里的索引
        string peerLinkSig = "";    // 上次渲染节点列表时各节点的链路标记，链路变了才刷新列表
        int tickCount;
        int tickerIndex;
        Xfer resumeAfterLink;
        static bool updOpen;        // 「检查更新」弹窗是否已打开（防重复弹）

        // ---------- 窗口 ----------
        public MainWindow() {
            Title = "FileLink  v" + AutoUpdate.MyVersion;
            // The window icon comes from the icon associated with the running executable; any
            // failure is swallowed and the window keeps its default icon.
            try {
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                using (var ico = System.Drawing.Icon.ExtractAssociatedIcon(exePath)) {
                    if (ico != null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        ico.Handle, System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
            } catch (Exception) { }
            Width = 1160;
            Height = 760;
            MinWidth = 1000;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Hex(CBg);
            FontFamily = new FontFamily("Microsoft YaHei UI");
            FontSize = 13;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            // 窗口壳：与系统暗色一致，去掉标题栏
            ApplyDarkChrome();
            // With CaptionHeight 0 there is no system caption strip to drag by. Only the 6-pixel
            // resize border is kept from the frame, and the glass and corners are turned off.
            WindowChrome.SetWindowChrome(this, new WindowChrome {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // Must come before the layout is built: RenderPeers, RenderTasks and the Snapshot call
            // below all read engine, peers or tasks.
            InitEngine();

            // Row 0 is a 46-pixel title bar, row 1 takes all remaining height, and row 2 is a
            // 28-pixel status bar; the builders below each target one row or overlay the whole
            // grid.
            root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
            Content = root;

            BuildTitleBar();      // Grid.Row = 0
            BuildSettingsMenu(); // 设置菜单面板，先建好挂在 root，OpenSettings 时才显示
            BuildBody();          // Grid.Row = 1
            BuildStatusBar();     // Grid.Row = 2
            BuildConfigCard();    // 浮层（后建，盖在最上面）
            BuildInfoCard();      // 信息/帮助浮层
            BuildAskCard();       // 自绘提问/告知卡片
            BuildOfferCard();     // 收件确认弹窗
            BuildToast();         // toast

            // Runs once after every builder has run, so the lists are filled into controls that
            // already exist.
            RenderPeers();
            RenderTasks();

            // 启动时若有断点任务，提示先连对方再续传
            int waiting = 0;
            // Counts only tasks in the "resume" state. Two such tasks give the toast "有 2
            // 个任务待续传…", and zero shows nothing.
            foreach (Xfer x in engine.Snapshot()) if (x.State == "resume") waiting++;
            if (waiting > 0) {
                Toast("有 " + waiting + " 个任务待续传：先在左侧连接对方，再点「续传」");
            }

            // 动画：心跳/闪烁
            animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            animTimer.Tick += OnTick;
            animTimer.Start();

            // 心跳：每 30 秒记一次在线节点数
            DispatcherTimer hb = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Every 30 seconds it counts online peers from a fresh engine snapshot and notes the
            // count. Exceptions are swallowed so a failing snapshot does not escape the timer
            // callback.
            hb.Tick += delegate(object s, EventArgs e) {
                try {
                    int on = 0; if (engine != null) foreach (Peer p in engine.PeersSnapshot()) if (p.Online) on++;
                    Crash.Note("心跳 在线 " + on);
                } catch (Exception) { }
            };
            hb.Start();

            // 读配置（服务器/房间/昵称/保存目录）
            CfgPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "filelink.cfg");
            LoadConfig();

            // Esc 关浮层
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key != Key.Escape) return;
                if (askMask != null && askMask.Visibility == Visibility.Visible) { HideAsk(); return; }
                if (infoMask != null && infoMask.Visibility == Visibility.Visible) { HideInfo(); return; }
                if (settingsMask != null && settingsMask.Visibility == Visibility.Visible) { HideSettings(); return; }
                if (configMask != null && configMask.Visibility == Visibility.Visible) HideConfig();
            };
            // The engine is stopped only after the window has actually closed, which is after
            // Closing has not cancelled; errors during Stop are ignored.
            Closed += delegate { try { if (engine != null) engine.Stop(); } catch (Exception) { } };

            // 点右上角×：有未完成任务时先确认，不静默退出；无任务直接退。
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                // On the first close attempt it counts unfinished tasks. After the user confirms,
                // exitConfirmed is true and this block is skipped.
                if (!exitConfirmed) {
                    try {
                        int alive = 0;
                        List<Xfer> snap = engine.Snapshot();
                        for (int i = 0; i < snap.Count; i++) {
                            string st = snap[i].State;
                            // "run", "pause", "wait" and "resume" count as unfinished. One running
                            // and one paused task give alive = 2, and the card reads "还有 2
                            // 个任务未完成。".
                            if (st == "run" || st == "pause" || st == "wait" || st == "resume") alive++;
                        }
                        if (alive > 0) {
                            // If the ask card was never built, the close is not blocked and falls
                            // through to saving.
                            if (askMask == null) return;        // 弹窗不在就不拦截
                            // The close is cancelled first. The card's OK delegate then sets
                            // exitConfirmed and calls Close, which re-enters this handler and goes
                            // straight to saving the rectangle and config.
                            e.Cancel = true;
                            ShowAsk("退出 FileLink",
                                "还有 " + alive + " 个任务未完成。",
                                "退出后这些任务会保留在任务列表里，下次启动点「续传」可以接着传。",
                                "退出程序", true, delegate { exitConfirmed = true; Close(); });
                            return;
                        }
                    } catch (Exception) { }
                }
                // Left, Top, Width and Height are rounded to whole numbers and joined with commas;
                // the fields are only read in the Normal state.
                try {
                    if (WindowState == WindowState.Normal)
                        winRect = Left.ToString("0") + "," + Top.ToString("0") + "," + Width.ToString("0") + "," + Height.ToString("0");
                } catch (Exception) { }
                // Reached on every close that is not cancelled, including the confirmed second
                // pass and the case where counting tasks threw.
                WriteCfg();
            };
        }

        /// <summary>
        /// The lists are created fresh and passed to the engine. Each engine event is wrapped in
        /// Post, so ticker, list, toast and offer updates run later on the dispatcher rather than
        /// inside the event call.
        /// </summary>
        void InitEngine() {
            peers = new List<Peer>();
            tasks = new List<Xfer>();
            engine = new Engine(peers, tasks);
            engine.LogEvt += delegate(string s) { Post(delegate { AddTicker(s); }); };
            engine.PeersChanged += delegate { Post(delegate { RenderPeers(); }); };
            engine.TasksChanged += delegate { Post(delegate { RenderTasks(); }); };
            engine.ToastEvt += delegate(string s) { Post(delegate { Toast(s); }); };
            engine.OfferEvt += delegate(Xfer t) { Post(delegate { ShowOffer(t); }); };
            // Here id is a peer Id and on tells whether the remote side opened or closed its
            // connection. The handler decides between ending a pending link, switching the
            // selection, or refreshing the link view.
            engine.RemoteEngEvt += delegate(string id, bool on) {
                Post(delegate {
                    // 我正在给对方建链（发起或等确认中）。对方此刻关了连接且链路未就绪：按失败收尾。
                    if (!on && gateBusy && gatePeer == id && !engine.LinkReady(id)) {
                        FinishConnect(false, "对方取消了本次连接。");
                        return;
                    }
                    // 建链进行中：不去动选择
                    if (gateBusy) return;

                    // Looks up the peer by Id; an id not in peers is ignored.
                    int idx = -1;
                    for (int i = 0; i < peers.Count; i++) if (peers[i].Id == id) { idx = i; break; }
                    if (idx < 0) return;
                    bool selected = (sel == idx);
                    // True only when some peer is selected and its link is already ready. While
                    // one link is up, an incoming request from another peer does not steal the
                    // selection.
                    bool otherReady = (sel >= 0 && sel < peers.Count && engine.LinkReady(peers[sel].Id));
                    // 对方发来了连接请求，而我当前没在跟任何人连着：切到这个节点，好让我点「接受」
                    if (on && !selected && !otherReady) { SelectPeer(idx); return; }
                    // Reached when the event concerns the selected peer, whether on or off, and
                    // the view is refreshed to match its new link state.
                    if (selected) RefreshLinkMode();
                });
            };
        }

        /// <summary>
        /// BeginInvoke queues the action without waiting for it. Exceptions thrown inside the
        /// action are logged by Crash.Error under the "UI回调" tag instead of reaching the
        /// dispatcher, and failures of the queueing call itself are swallowed.
        /// </summary>
        void Post(Action a) { try { Dispatcher.BeginInvoke((Action)(delegate { try { a(); } catch (Exception e) { Crash.Error("UI回调", e); } })); } catch (Exception) { } }

        /// <summary>
        /// Null lines are dropped. The log keeps the last 8 entries: adding a ninth removes the
        /// oldest, the newest is shown at once, and tickerIndex ends at 7.
        /// </summary>
        void AddTicker(string line) {
            if (line == null) return;
            tickerLog.Add(line);
            while (tickerLog.Count > 8) tickerLog.RemoveAt(0);
            if (lkTicker != null) lkTicker.Text = line;
            tickerIndex = tickerLog.Count - 1;
        }

        // ---------- 窗口壳样式：全局滚动条与系统暗色一致 ----------
        void ApplyDarkChrome() {
            // 全局滚动条样式：深灰细条，与深色界面一致
            const string scrollBarTemplate =
                "<ResourceDictionary\n" +
                "  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n" +
                "  xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n" +
                "  <Style TargetType='ScrollBar'>\n" +
                "    <Setter Property='Width' Value='8'/>\n" +
                "    <Setter Property='Background' Value='Transparent'/>\n" +
                "    <Setter Property='Template'>\n" +
                "      <Setter.Value>\n" +
                "        <ControlTemplate TargetType='ScrollBar'>\n" +
                "          <Grid Background='Transparent' Width='8'>\n" +
                "            <Track x:Name='PART_Track' IsDirectionReversed='True' Orientation='Vertical'>\n" +
                "              <Track.DecreaseRepeatButton>\n" +
                "                <RepeatButton Command='ScrollBar.PageUpCommand' Focusable='False'>\n" +
                "                  <RepeatButton.Template>\n" +
                "                    <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>\n" +
                "                  </RepeatButton.Template>\n" +
                "                </RepeatButton>\n" +
                "              </Track.DecreaseRepeatButton>\n" +
                "              <Track.Thumb>\n" +
                "                <Thumb>\n" +
                "                  <Thumb.Template>\n" +
                "                    <ControlTemplate TargetType='Thumb'>\n" +
                "                      <Border x:Name='bg' CornerRadius='3' Background='#33FFFFFF' Margin='1,0'/>\n" +
                "                      <ControlTemplate.Triggers>\n" +
                "                        <Trigger Property='IsMouseOver' Value='True'>\n" +
                "                          <Setter TargetName='bg' Property='Background' Value='#66FFFFFF'/>\n" +
                "                        </Trigger>\n" +
                "                      </ControlTemplate.Triggers>\n" +
                "                    </ControlTemplate>\n" +
                "                  </Thumb.Template>\n" +
                "                </Thumb>\n" +
                "              </Track.Thumb>\n" +
                "              <Track.IncreaseRepeatButton>\n" +
                "                <RepeatButton Command='ScrollBar.PageDownCommand' Focusable='False'>\n" +
                "                  <RepeatButton.Template>\n" +
                "                    <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>\n" +
                "                  </RepeatButton.Template>\n" +
                "                </RepeatButton>\n" +
                "              </Track.IncreaseRepeatButton>\n" +
                "            </Track>\n" +
                "          </Grid>\n" +
                "        </ControlTemplate>\n" +
                "      </Setter.Value>\n" +
                "    </Setter>\n" +
                "  </Style>\n" +
                "</ResourceDictionary>";
            // The XAML string defines an implicit ScrollBar style: a vertical Track with
            // transparent page buttons and an 8-wide rounded thumb that brightens on hover.
            // Merging it into the window resources applies it to scrollbars under this window.
            try {
                ResourceDictionary rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(scrollBarTemplate);
                Resources.MergedDictionaries.Add(rd);
            } catch (Exception ex) {
                // 如果 XAML 写错，不要静默吞掉
                File.AppendAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ui.log"), ex.Message + "\r\n");
            }
            // Called after the scrollbar dictionary is merged, so the window ends up with both
            // dictionaries.
            ApplyDarkPopupChrome();
        }

        // 工具提示 / 右键菜单：统一深色样式。
        void ApplyDarkPopupChrome() {
            // Implicit styles for ToolTip, ContextMenu, MenuItem and Separator inside this window.
            // The MenuItem template shows only the Header, with a highlight background on hover
            // and a muted foreground when disabled.
            const string popupStyles =
                "<ResourceDictionary\n" +
                "  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n" +
                "  xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n" +
                "  <Style TargetType='ToolTip'>\n" +
                "    <Setter Property='Background' Value='#FF161D2B'/>\n" +
                "    <Setter Property='Foreground' Value='#FFE9EFF9'/>\n" +
                "    <Setter Property='BorderBrush' Value='#FF2C3850'/>\n" +
                "    <Setter Property='FontSize' Value='11'/>\n" +
                "    <Setter Property='Padding' Value='9,5'/>\n" +
                "    <Setter Property='Template'>\n" +
                "      <Setter.Value>\n" +
                "        <ControlTemplate TargetType='ToolTip'>\n" +
                "          <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='6' Padding='{TemplateBinding Padding}'>\n" +
                "            <ContentPresenter/>\n" +
                "          </Border>\n" +
                "        </ControlTemplate>\n" +
                "      </Setter.Value>\n" +
                "    </Setter>\n" +
                "  </Style>\n" +
                "  <Style TargetType='ContextMenu'>\n" +
                "    <Setter Property='Background' Value='#FF161D2B'/>\n" +
                "    <Setter Property='BorderBrush' Value='#FF2C3850'/>\n" +
                "    <Setter Property='Foreground' Value='#FFE9EFF9'/>\n" +
                "    <Setter Property='FontSize' Value='11.5'/>\n" +
                "    <Setter Property='Template'>\n" +
                "      <Setter.Value>\n" +
                "        <ControlTemplate TargetType='ContextMenu'>\n" +
                "          <Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='4'>\n" +
                "            <StackPanel IsItemsHost='True'/>\n" +
                "          </Border>\n" +
                "        </ControlTemplate>\n" +
                "      </Setter.Value>\n" +
                "    </Setter>\n" +
                "  </Style>\n" +
                "  <Style TargetType='MenuItem'>\n" +
                "    <Setter Property='Foreground' Value='#FFE9EFF9'/>\n" +
                "    <Setter Property='FontSize' Value='11.5'/>\n" +
                "    <Setter Property='Template'>\n" +
                "      <Setter.Value>\n" +
                "        <ControlTemplate TargetType='MenuItem'>\n" +
                "          <Border x:Name='bd' Background='Transparent' CornerRadius='5' Padding='14,5'>\n" +
                "            <ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/>\n" +
                "          </Border>\n" +
                "          <ControlTemplate.Triggers>\n" +
                "            <Trigger Property='IsHighlighted' Value='True'>\n" +
                "              <Setter TargetName='bd' Property='Background' Value='#FF26334A'/>\n" +
                "            </Trigger>\n" +
                "            <Trigger Property='IsEnabled' Value='False'>\n" +
                "              <Setter Property='Foreground' Value='#FF616C82'/>\n" +
                "            </Trigger>\n" +
                "          </ControlTemplate.Triggers>\n" +
                "        </ControlTemplate>\n" +
                "      </Setter.Value>\n" +
                "    </Setter>\n" +
                "  </Style>\n" +
                "  <Style TargetType='Separator'>\n" +
                "    <Setter Property='Margin' Value='10,4'/>\n" +
                "    <Setter Property='Template'>\n" +
                "      <Setter.Value>\n" +
                "        <ControlTemplate TargetType='Separator'>\n" +
                "          <Border Height='1' Background='#FF1D2534'/>\n" +
                "        </ControlTemplate>\n" +
                "      </Setter.Value>\n" +
                "    </Setter>\n" +
                "  </Style>\n" +
                "</ResourceDictionary>";
            // Same merge as the scrollbar styles; failures are logged with a "popup: " prefix so
            // the two sources can be told apart in ui.log.
            try {
                ResourceDictionary rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(popupStyles);
                Resources.MergedDictionaries.Add(rd);
            } catch (Exception ex) {
                File.AppendAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ui.log"), "popup: " + ex.Message + "\r\n");
            }
        }

        // ---------- 截图/复现入口（供自检用）----------

        // 把当前窗口内容按 96 DPI 渲染成 PNG。
        void Shot(string path) {
            // Renders the root content element, not the window frame; nothing is written if
            // Content is not a FrameworkElement.
            FrameworkElement fe = Content as FrameworkElement;
            if (fe == null) return;
            // Forces a layout pass so ActualWidth and ActualHeight are current before sizing the
            // bitmap.
            fe.UpdateLayout();
            // Sizes are rounded to whole pixels, so a layout width of 1160.4 gives a 1160-pixel
            // image. At 96 DPI, one device-independent unit becomes one pixel.
            int w = (int)Math.Round(fe.ActualWidth);
            int h = (int)Math.Round(fe.ActualHeight);
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(fe);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // FileMode.Create overwrites any existing file at path.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) enc.Save(fs);
        }

        // 延时后像用户那样入队一个文件；看 TasksChanged 有没有把任务列表刷出来。
        public void AutoSend(string path, int delaySec) {
            // A one-shot timer: the first Tick stops it before doing any work.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySec) };
            t.Tick += delegate {
                t.Stop();
                try {
                    Crash.Note("AutoSend 触发，peers=" + (peers == null ? -1 : peers.Count));
                    if (peers == null || peers.Count == 0) { Toast("复现：房间内没有在线节点"); return; }
                    // Forces the first peer as the current selection without calling SelectPeer,
                    // then hands the path to AddFiles as if one file had been picked.
                    sel = 0;
                    AddFiles(new[] { path });
                    Crash.Note("AutoSend 已入队");
                } catch (Exception e) { Crash.Error("AutoSend", e); }
            };
            t.Start();
        }

        // 定时截当前窗口，截完退出。只用于自检，不影响正式使用。
        public void EnableCapture(string path, int delayMs = 1400) {
            // A delay of zero or less falls back to 1400 ms.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs <= 0 ? 1400 : delayMs) };
            t.Tick += delegate {
                t.Stop();
                // If the capture throws, the exception text goes to path + ".err". The application
                // shuts down in either case.
                try { Shot(path); } catch (Exception e) { File.WriteAllText(path + ".err", e.ToString()); }
                Application.Current.Shutdown();
            };
            t.Start();
        }

        /// <summary>
        /// Each opens its overlay first and then schedules a capture that ends the application.
        /// </summary>
        public void ShowAboutShot(string path) { ShowAbout(); EnableCapture(path, 1500); }
        public void ShowMenuShot(string path) { ToggleSettings(); EnableCapture(path, 1200); }

        // 打开设置菜单，模拟鼠标移到第一个菜单项上，再截图。
        public void ShowMenuHoverShot(string path) {
            // Opens the settings panel, then raises MouseEnter on its first child so that item's
            // hover handler runs without a real pointer. Nothing is raised if the panel is empty
            // or the first child is not a Border.
            ToggleSettings();
            if (settingsStack != null && settingsStack.Children.Count > 0) {
                Border firstItem = settingsStack.Children[0] as Border;
                if (firstItem != null) firstItem.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) {
                    RoutedEvent = UIElement.MouseEnterEvent
                });
            }
            EnableCapture(path, 1200);
        }


        // 延时后发起与第 idx 个在线节点的连接（AutoSend/AutoLink/EnableCapture 都只用于自检）
        public void AutoLink(string spec, int delaySec) {
            // int.TryParse leaves idx at 0 when spec is not a number, so "abc" targets the first
            // peer and "2" targets the third.
            int idx = 0; int.TryParse(spec, out idx);
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySec) };
            t.Tick += delegate {
                t.Stop();
                try {
                    // The list is checked when the timer fires, not when AutoLink is called, so
                    // peers that appear during the delay count.
                    if (peers == null || peers.Count <= idx) { Crash.Note("AutoLink 没有可用节点"); return; }
                    // Selection must come first: StartConnect is called after the chosen peer has
                    // become the current selection.
                    SelectPeer(idx);
                    StartConnect();
                    Crash.Note("AutoLink 已发起：" + peers[idx].Name);
                } catch (Exception e) { Crash.Error("AutoLink", e); }
            };
            t.Start();
        }
    }
}
