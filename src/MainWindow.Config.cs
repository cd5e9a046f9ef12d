/*
 * Builds the window's settings card, transfer-offer card and pop-up notice in code, and handles
 * the settings file behind them. The settings file is a key=value text file. LoadConfig fills the
 * card's text boxes from it and either connects through ApplyConfig or opens the card. SaveConfig
 * checks the boxes, rewrites the file through WriteCfg, then connects. Incoming offers that arrive
 * while a card is open are gathered in offerTask and offerBatch, and one click accepts or rejects
 * them all. BuildConfigCard and BuildToast must run before LoadConfig or Toast, since those write
 * straight into the controls they create.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FileLinkUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the settings overlay once and leaves it collapsed; ShowConfig and HideConfig
        /// only toggle its visibility. The text boxes it creates start with default values that
        /// LoadConfig may overwrite later.
        /// </summary>
        private void BuildConfigCard()
        {
            configMask = new Grid { Background = Hex("#E60A0E15"), Visibility = Visibility.Collapsed };
            // The mask spans rows 0–2 of root and has a z-index of 30, so it covers the whole
            // window content and stays above siblings with a lower z-index.
            Grid.SetRow(configMask, 0); Grid.SetRowSpan(configMask, 3); Panel.SetZIndex(configMask, 30);
            root.Children.Add(configMask);
            var card = new Border
            {
                Width = 440, CornerRadius = new CornerRadius(14),
                Background = Hex("#FF121824"), BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1), Padding = new Thickness(32, 28, 32, 24),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 50, ShadowDepth = 10, Opacity = .6 }
            };
            configMask.Children.Add(card);
            // A click on the dimmed area outside the card closes the overlay.
            configMask.MouseLeftButtonUp += delegate { HideConfig(); };
            // Marking clicks inside the card as handled stops them bubbling up to the mask, which
            // would otherwise close the card on every click in a field.
            card.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            var cfgStack = new StackPanel();
            card.Child = cfgStack;
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var headLeft = new StackPanel { Orientation = Orientation.Horizontal };
            var cfgMark = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(9),
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(CSignal),
                                                     (Color)ColorConverter.ConvertFromString("#FF2E7BFF"), 135),
                Margin = new Thickness(0, 0, 12, 0)
            };
            cfgMark.Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M4 9h9l-2.5-2.5L12 5l4 4-4 4-1.5-1.5L13 10H4zM20 15H11l2.5 2.5L12 19l-4-4 4-4 1.5 1.5L11 14h9z"),
                Fill = Brushes.White, Width = 15, Height = 15, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            headLeft.Children.Add(cfgMark);
            var headText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headText.Children.Add(new TextBlock { Text = "本机设置", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Hex(CText) });
            headText.Children.Add(new TextBlock { Text = "口令、昵称与接收目录；信令服务器在顶部设置菜单修改", FontSize = 10.5, Foreground = Hex(CMute), Margin = new Thickness(0, 3, 0, 0) });
            headLeft.Children.Add(headText);
            head.Children.Add(headLeft);
            var cfgClose = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "关闭",
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, -2, -6, 0)
            };
            var cfgCloseIcon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M5.2 4 4 5.2 10.8 12 4 18.8 5.2 20 12 13.2 18.8 20 20 18.8 13.2 12 20 5.2 18.8 4 12 10.8z"),
                Fill = Hex(CMute), Width = 11, Height = 11, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            cfgClose.Child = cfgCloseIcon;
            cfgClose.MouseEnter += delegate { cfgClose.Background = Hex("#FF3A1620"); cfgCloseIcon.Fill = Hex(CDanger); };
            cfgClose.MouseLeave += delegate { cfgClose.Background = Brushes.Transparent; cfgCloseIcon.Fill = Hex(CMute); };
            // The click is marked handled so the mask's own close handler isn't triggered by the
            // same click.
            cfgClose.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; HideConfig(); };
            Grid.SetColumn(cfgClose, 1);
            head.Children.Add(cfgClose);
            cfgStack.Children.Add(head);
            cfgStack.Children.Add(new Border { Height = 1, Background = Hex(CLine), Margin = new Thickness(0, 18, 0, 18) });
            // The server row is captured through the callback so ShowConfig can hide or show the
            // whole row, label included, and not just the text box.
            cfgServer = Field(cfgStack, "信令服务器", "http://203.0.113.10:3100", delegate(StackPanel row) { cfgServerRow = row; });
            // Each build draws a fresh room code; LoadConfig replaces it if the file has a
            // non-empty room value.
            cfgRoom = Field(cfgStack, "房间口令", NewRoomCode(), null);
            cfgName = Field(cfgStack, "本机昵称", "我", null);
            cfgDir = Field(cfgStack, "接收目录", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "互传"), null);
            var save = new Border
            {
                Height = 42, CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand, Margin = new Thickness(0, 8, 0, 12),
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FF2EE9AC"), (Color)ColorConverter.ConvertFromString("#FF12C98D"), 90)
            };
            save.Child = new TextBlock { Text = "保存并连接", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06120E"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The save button runs SaveConfig, which validates the fields and may leave the card
            // open if the server or room field is empty.
            save.MouseLeftButtonUp += delegate { SaveConfig(); };
            cfgStack.Children.Add(save);
            cfgStack.Children.Add(new TextBlock { Text = "所有文件字节均在本机与对端之间直传，服务器只转发 KB 级信令。", FontSize = 10, Foreground = Hex("#FF6E7B91"), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });
        }

        /// <summary>
        /// Adds a labelled row to parent and returns the text box inside it. onRow receives the row
        /// only after it has been added to parent, so the caller can keep it and later collapse the
        /// label and box together.
        /// </summary>
        private TextBox Field(StackPanel parent, string label, string value, Action<StackPanel> onRow = null)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 13) };
            row.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = Hex(CDim), Margin = new Thickness(0, 0, 0, 6) });
            var bg = new Border
            {
                Height = 38, CornerRadius = new CornerRadius(8),
                Background = Hex("#FF0D131D"), BorderBrush = Hex(CLine), BorderThickness = new Thickness(1)
            };
            var tb = new TextBox
            {
                FontSize = 12.5, Padding = new Thickness(11, 0, 11, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Hex(CText),
                CaretBrush = Hex(CSignal), SelectionBrush = Hex("#664D9CFF"),
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Microsoft YaHei UI")
            };
            tb.Text = value;
            // The surrounding border, not the borderless text box, shows focus by switching its
            // outline colour.
            tb.GotFocus += delegate { bg.BorderBrush = Hex(CSignal); };
            tb.LostFocus += delegate { bg.BorderBrush = Hex(CLine); };
            bg.Child = tb;
            row.Children.Add(bg);
            parent.Children.Add(row);
            if (onRow != null) onRow(row);
            return tb;
        }

        // 临时口令：6 位字母数字混合，去掉易混字符 O/0/I/1，至少含一个字母
        private static string NewRoomCode()
        {
            // Seven random bytes are drawn: one per code character, plus a spare one used only if
            // the first six produce no letter.
            var b = new byte[7];
            try
            {
                using (var r = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    r.GetBytes(b);
            }
            catch (Exception)
            {
                // If the cryptographic generator throws, the code falls back to Random seeded from
                // the tick count and clock, using the same six-character and letter rules.
                var rnd = new Random(Environment.TickCount ^ DateTime.Now.Millisecond);
                var ch = new System.Text.StringBuilder(6);
                for (int i = 0; i < 6; i++)
                    ch.Append(RoomAlphabet[rnd.Next(RoomAlphabet.Length)]);
                // The replacement is taken from the first 24 entries of RoomAlphabet; the
                // forced-letter step relies on that front range.
                if (!HasLetter(ch)) ch[0] = RoomAlphabet[rnd.Next(24)];
                return ch.ToString();
            }
            var code = new System.Text.StringBuilder(6);
            for (int i = 0; i < 6; i++)
                code.Append(RoomAlphabet[b[i] * RoomAlphabet.Length / 256]);
            // With the spare byte, b[6] * 24 / 256 falls in 0–23. For example, 255 gives 23 and 0
            // gives 0.
            if (!HasLetter(code)) code[0] = RoomAlphabet[b[6] * 24 / 256];
            return code.ToString();
        }
        /// <summary>
        /// Counts only ASCII A–Z as letters, so digits and any other characters in the code do not
        /// count.
        /// </summary>
        private static bool HasLetter(System.Text.StringBuilder s)
        {
            for (int i = 0; i < s.Length; i++)
                if (s[i] >= 'A' && s[i] <= 'Z') return true;
            return false;
        }
        /// <summary>
        /// showServer defaults to false, which keeps the server row collapsed. LoadConfig passes
        /// true when no usable file exists, so the server can be entered on first run.
        /// </summary>
        private void ShowConfig(bool showServer = false)
        {
            // The other settings panel is closed first so the two overlays are never open
            // together.
            HideSettings();
            if (cfgServerRow != null) cfgServerRow.Visibility = showServer ? Visibility.Visible : Visibility.Collapsed;
            if (configMask != null) configMask.Visibility = Visibility.Visible;
        }
        private void HideConfig()
        {
            if (configMask != null) configMask.Visibility = Visibility.Collapsed;
        }
        // 保存配置文件里本程序不认识的行（将来版本可能加的新设置），原样保留
        private string KeepExtraCfgLines()
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                if (!File.Exists(CfgPath)) return "";
                foreach (string raw in File.ReadAllLines(CfgPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int eq = line.IndexOf('=');
                    // eq <= 0 rejects both lines without '=' and lines that start with '=', such
                    // as "=x", which have no key.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    bool known = false;
                    for (int i = 0; i < KnownCfgKeys.Length; i++)
                        if (KnownCfgKeys[i] == key) { known = true; break; }
                    if (!known) sb.Append(line).Append("\r\n");
                }
            }
            catch (Exception) { }
            return sb.ToString();
        }
        /// <summary>
        /// Writes the known keys in a fixed order and then appends the unknown lines kept from the
        /// old file. Those lines are read while txt is built, which happens before the old file is
        /// deleted, so they survive the rewrite.
        /// </summary>
        private void WriteCfg()
        {
            try
            {
                string txt = "server=" + cfgServer.Text.Trim()
                           + "\r\nroom=" + cfgRoom.Text.Trim().ToUpperInvariant()
                           + "\r\nname=" + cfgName.Text.Trim()
                           + "\r\ndir=" + cfgDir.Text.Trim()
                           + "\r\nautoupdate=" + (AutoUpdate.Enabled ? "1" : "0")
                           + "\r\nwin=" + winRect
                           + "\r\n" + KeepExtraCfgLines();
                string tmp = CfgPath + ".tmp";
                // Writing UTF-8 without a byte-order mark to a temporary file first means that if
                // the write fails, the existing settings file is left untouched.
                File.WriteAllText(tmp, txt, new System.Text.UTF8Encoding(false));
                // File.Move throws when the target exists, so the old file is deleted just before
                // the move.
                if (File.Exists(CfgPath)) File.Delete(CfgPath);
                File.Move(tmp, CfgPath);
            }
            catch (Exception ex) { Toast("写入配置失败："+ex.Message); }
        }
        private void SaveConfig()
        {
            try
            {
                // Every field is trimmed. The room code is upper-cased, so typing "ab12cd"
                // connects to room "AB12CD".
                string s = cfgServer.Text.Trim(), rm = cfgRoom.Text.Trim().ToUpperInvariant(),
                       nm = cfgName.Text.Trim(), dir = cfgDir.Text.Trim();
                if (s.Length == 0 || rm.Length == 0) { Toast("信令服务器与房间口令不能为空"); return; }
                // An empty nickname is replaced only for this connection; the text box is not
                // updated.
                if (nm.Length == 0) nm = "我";
                // An empty receive folder is reset to Downloads\互传 under the user profile. The
                // value is written back into the box so WriteCfg, which reads the boxes, stores
                // it.
                if (dir.Length == 0) { dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "互传"); cfgDir.Text=dir; }
                // Shown first, so a write failure or an engine error notice replaces it.
                Toast("已保存，正在连接信令服务器");
                WriteCfg();
                // The card is hidden before connecting, so the status text and any engine error
                // notice appear over the main view.
                HideConfig();
                ApplyConfig(s, rm, nm, dir);
            }
            catch (Exception ex) { Toast("保存失败："+ex.Message); }
        }
        /// <summary>
        /// Updates the header and status labels, then starts the engine with the given server,
        /// room, nickname and folder. The local address and port label is read only after Start, so
        /// it shows the values Start produced. Any non-empty engine.LastError is then shown as a
        /// notice.
        /// </summary>
        private void ApplyConfig(string srv, string rm, string nm, string dir)
        {
            if (myName != null && nm.Length > 0) myName.Text = Initial(nm);
            if (roomLabel != null) roomLabel.Text = rm;
            if (statusLeft != null) statusLeft.Text = "正在连接 " + srv + " · 房间 " + rm;
            engine.Start(srv, rm, nm, dir, false);
            if (meSub != null) meSub.Text = engine.LocalIp() + " · :" + engine.ListenPort;
            if (engine.LastError.Length > 0) Toast(engine.LastError);
        }
        // 首次启动 / 无配置文件：显示配置卡
        private void LoadConfig()
        {
            bool haveCfg = false;
            try
            {
                if (File.Exists(CfgPath))
                {
                    foreach (string raw in File.ReadAllLines(CfgPath))
                    {
                        // A byte-order mark left at the start of the first line is removed so that
                        // "server=" can still match.
                        string line = raw.TrimStart('\uFEFF');
                        if (line.StartsWith("server=")) cfgServer.Text = line.Substring(7);
                        else if (line.StartsWith("room=")) cfgRoom.Text = line.Substring(5);
                        else if (line.StartsWith("name=")) cfgName.Text = line.Substring(5);
                        else if (line.StartsWith("dir=")) cfgDir.Text = line.Substring(4);
                        else if (line.StartsWith("autoupdate="))
                        { string v = line.Substring(11).Trim().ToLowerInvariant();
                          // Auto-update stays on for any value other than 0, off, false or no,
                          // including an empty value.
                          AutoUpdate.Enabled = !(v=="0"||v=="off"||v=="false"||v=="no"); }
                        else if (line.StartsWith("win=")) winRect = line.Substring(4).Trim();
                    }
                    // The file counts as usable only if it gave both a server and a room. Defaults
                    // are filled in below, after this check, so they never count as a saved
                    // setting.
                    haveCfg = cfgServer.Text.Trim().Length > 0 && cfgRoom.Text.Trim().Length > 0;
                }
            }
            catch (Exception) { }
            if (cfgServer.Text.Trim().Length == 0) cfgServer.Text = "http://203.0.113.10:3100";
            if (cfgRoom.Text.Trim().Length == 0) cfgRoom.Text = NewRoomCode();
            // The saved window rectangle is applied before connecting, whether or not the rest of
            // the file was usable.
            if (winRect.Length > 0) ApplyWinRect(winRect);
            if (haveCfg) ApplyConfig(cfgServer.Text.Trim(), cfgRoom.Text.Trim().ToUpperInvariant(), cfgName.Text.Trim(), cfgDir.Text.Trim());
            else ShowConfig(true);
        }

        /// <summary>
        /// Parses "left,top,width,height" and applies it only when all four parse as numbers, the
        /// size meets MinWidth and MinHeight, and the position passes the screen check. Otherwise
        /// the window keeps its default placement.
        /// </summary>
        private void ApplyWinRect(string v)
        {
            try
            {
                string[] p = v.Split(',');
                if (p.Length != 4) return;
                double l, t, w, h;
                if (!double.TryParse(p[0], out l) || !double.TryParse(p[1], out t) ||
                    !double.TryParse(p[2], out w) || !double.TryParse(p[3], out h)) return;
                if (w < MinWidth || h < MinHeight) return;
                double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
                double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                // 窗口位置须落在虚拟屏幕范围内，否则不恢复
                if (l < vl - 40 || t < vt - 40 || l > vl + vw - 160 || t > vt + vh - 80) return;
                // The startup location is switched to Manual so the window uses these Left and Top
                // values and is not centred.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = l; Top = t; Width = w; Height = h;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates the offer overlay once. Unlike the settings mask it has no click-outside
        /// handler, so it closes only through the accept or reject buttons.
        /// </summary>
        private void BuildOfferCard()
        {
            offerMask = new Grid { Background = Hex("#CC0A0E15"), Visibility = Visibility.Collapsed };
            Grid.SetRow(offerMask, 0); Grid.SetRowSpan(offerMask, 3);
            root.Children.Add(offerMask);
            var card = new Border
            {
                Width = 430, CornerRadius = new CornerRadius(14),
                Background = Hex("#FF121824"), BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1), Padding = new Thickness(28, 24, 28, 22),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 50, ShadowDepth = 10, Opacity = .6 }
            };
            offerMask.Children.Add(card);
            var st = new StackPanel();
            card.Child = st;
            st.Children.Add(new TextBlock { Text = "对方要发送文件", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Hex(CText) });
            offerTitle = new TextBlock { Text = "", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Hex(CSignal), Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap };
            st.Children.Add(offerTitle);
            offerSub = new TextBlock { Text = "", FontSize = 11, Foreground = Hex(CDim), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
            st.Children.Add(offerSub);
            var btns = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var no = new Border { Height = 40, CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand, Background = Hex("#FF1A2130"), BorderBrush = Hex(CLine), BorderThickness = new Thickness(1) };
            no.Child = new TextBlock { Text = "拒绝", FontSize = 12.5, Foreground = Hex(CDim), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Rejects the card's first offer and every batched one, then clears both. The next
            // ShowOffer then starts a new card and does not append to a stale batch.
            no.MouseLeftButtonUp += delegate {
                offerMask.Visibility = Visibility.Collapsed;
                if (offerTask != null) engine.RejectOffer(offerTask);
                for (int i = 0; i < offerBatch.Count; i++) engine.RejectOffer(offerBatch[i]);
                offerTask = null; offerBatch.Clear();
            };
            Grid.SetColumn(no, 0);
            btns.Children.Add(no);
            var yes = new Border
            {
                Height = 40, CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand,
                Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FF2EE9AC"), (Color)ColorConverter.ConvertFromString("#FF12C98D"), 90)
            };
            yes.Child = new TextBlock { Text = "接收", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Hex("#FF06120E"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Accepts the first offer and each batched offer in order, then resets the card state
            // in the same way as reject.
            yes.MouseLeftButtonUp += delegate {
                offerMask.Visibility = Visibility.Collapsed;
                if (offerTask != null) engine.AcceptOffer(offerTask);
                for (int i = 0; i < offerBatch.Count; i++) engine.AcceptOffer(offerBatch[i]);
                offerTask = null; offerBatch.Clear();
            };
            Grid.SetColumn(yes, 2);
            btns.Children.Add(yes);
            st.Children.Add(btns);
        }

        // 对方发来 t：首个弹卡，其余并入 offerBatch，随该卡一起接受或拒绝
        private void ShowOffer(Xfer t)
        {
            // Offers are ignored until BuildOfferCard has run, and so are offers whose State is
            // anything other than "wait".
            if (offerMask == null || t == null) return;
            if (t.State != "wait") return;
            // With no card pending, t becomes the lead offer and the batch is emptied.
            if (offerTask == null)
            {
                offerTask = t;
                offerBatch.Clear();
                RenderOfferCard();
                offerMask.Visibility = Visibility.Visible;
                return;
            }
            // While a card is open, further offers join the batch. An offer already shown, as the
            // lead or in the batch, is not added again, so repeat notices don't inflate the count.
            if (t != offerTask && !offerBatch.Contains(t)) offerBatch.Add(t);
            RenderOfferCard();
            offerMask.Visibility = Visibility.Visible;
        }
        private void RenderOfferCard()
        {
            if (offerTask == null) return;
            // n counts the lead offer plus the batch, and total adds all their sizes for the
            // summary.
            int n = 1 + offerBatch.Count;
            long total = offerTask.Size;
            for (int i = 0; i < offerBatch.Count; i++) total += offerBatch[i].Size;
            if (n == 1)
            {
                offerTitle.Text = offerTask.Name;
                // A single file is shown in MB, or in GB from 1024 MB up. For example, 2147483648
                // bytes gives 2048 MB, shown as "2.00 GB".
                double mb = offerTask.Size / 1048576.0;
                offerSub.Text = (mb >= 1024 ? (mb / 1024).ToString("0.00") + " GB" : mb.ToString("0.0") + " MB")
                                + " · 来自 " + offerTask.Peer
                                + (offerTask.Bytes > 0 ? " · 断点续传 " + (int)offerTask.Progress + "%" : "")
                                + "\r\n保存到：" + engine.RecvDir;
                return;
            }
            offerTitle.Text = n + " 个文件（共 " + FmtBytes(total) + "）";
            var names = new System.Text.StringBuilder();
            names.Append(offerTask.Name);
            // At most three names are listed: the lead and the first two batched offers. For n = 4
            // the text reads "a、b、c 等 4 个"; for n = 3 all three names appear with no suffix.
            for (int i = 0; i < offerBatch.Count && i < 2; i++)
            { names.Append("、"); names.Append(offerBatch[i].Name); }
            if (n > 3) names.Append(" 等 " + n + " 个");
            offerSub.Text = "来自 " + offerTask.Peer + "\r\n" + names + "\r\n保存到：" + engine.RecvDir;
        }

        /// <summary>
        /// The notice is built fully transparent and ignores hit testing, so it never blocks clicks
        /// on the content behind it.
        /// </summary>
        private void BuildToast()
        {
            toastBorder = new Border
            {
                Background = Hex("#F2141B27"), CornerRadius = new CornerRadius(9),
                BorderBrush = Hex(CLineLit), BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 9, 18, 9), Opacity = 0, IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 46),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 26, ShadowDepth = 6, Opacity = .55 }
            };
            toastText = new TextBlock { Text = "", FontSize = 11.5, Foreground = Hex(CText) };
            toastBorder.Child = toastText;
            Grid.SetRow(toastBorder, 1); root.Children.Add(toastBorder);
            toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.9) };
            // 1.9 seconds after the last Toast call, the timer stops itself and fades the notice
            // out over 0.3 seconds.
            toastTimer.Tick += delegate {
                toastTimer.Stop();
                toastBorder.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromSeconds(.3)));
            };
        }
        private void Toast(string text)
        {
            toastText.Text = text;
            // A finished fade keeps holding opacity at 0, so it is removed before showing again.
            toastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            toastBorder.Opacity = 1;
            // Stopping and restarting the timer resets the countdown, so each new message gets the
            // full 1.9 seconds before fading.
            toastTimer.Stop(); toastTimer.Start();
        }

        /// <summary>
        /// Parses #AARRGGBB or #RRGGBB strings through ColorConverter and returns a new brush on
        /// each call.
        /// </summary>
        private static Brush Hex(string s) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s)); }
        /// <summary>
        /// Returns local time as 24-hour hours and minutes, for example 09:05.
        /// </summary>
        private static string Now() { return DateTime.Now.ToString("HH:mm"); }
        /// <summary>
        /// Uses binary units. For example, 1536 gives "2 KB" because KB uses no decimals, 1572864
        /// gives "1.5 MB", and 1000 gives "1000 B".
        /// </summary>
        private static string FmtBytes(long n)
        {
            if (n >= 1073741824L) return string.Format("{0:0.0} GB", n / 1073741824.0);
            if (n >= 1048576L) return string.Format("{0:0.0} MB", n / 1048576.0);
            if (n >= 1024L) return string.Format("{0:0} KB", n / 1024.0);
            return n + " B";
        }
        /// <summary>
        /// Recomputes the same address and port label that ApplyConfig sets, and does nothing until
        /// both the label and the engine exist.
        /// </summary>
        private void RefreshSelf()
        {
            if (meSub == null || engine == null) return;
            meSub.Text = engine.LocalIp() + " · :" + engine.ListenPort;
        }
    }
}
