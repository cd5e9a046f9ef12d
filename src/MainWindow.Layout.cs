/*
 * Builds two parts of the window's visual tree in code: the left column (peer header with rescan,
 * a scrollable peer list, a three-count stats row and a clickable local-settings card) and the
 * central link card (status row, transfer area with a throughput graph, bottom bar, and a
 * pending-state overlay). Controls that must change later (peerCount, peerPanel,
 * stOut/stIn/stFail, myName, roomLabel, meSub, the lk* texts, spark, linkContent, linkFoot,
 * linkGate) are kept in fields. Other code can then update them directly without searching the
 * tree. BuildPeers adds itself to column 0 of `body`, and BuildLinkPanel fills row 0 of the grid
 * it is given. The only input handlers wired here are rescan, open settings and disconnect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FileLinkUI {
    public partial class MainWindow : Window {

        // ====================== 左栏：节点 + 本机 ======================
        private void BuildPeers() {
            // —— 整体用一个全左对齐的竖直栈，保证左右边距绝对一致
            Border leftCol = new Border {
                Background = Hex("#FF0D1119"),
                BorderBrush = Hex(CLine),
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            // Only the right edge has border thickness, so the column draws a single 1-pixel
            // divider against whatever sits in the next column of `body`.
            Grid.SetColumn(leftCol, 0);
            body.Children.Add(leftCol);

            Grid colGrid = new Grid();
            leftCol.Child = colGrid;
            // Fixed header, star list, Auto footer: the footer takes its natural height at the
            // bottom, and the list gets whatever height remains, so a long list scrolls instead of
            // pushing the cards off screen.
            colGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });       // 标题行
            colGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 列表区
            colGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });          // 合并卡贴底

            // —— 标题行：节点计数 + 重新扫描
            Grid head = new Grid();
            Grid.SetRow(head, 0);
            colGrid.Children.Add(head);
            head.Margin = new Thickness(16, 0, 12, 0);
            // Star title column plus Auto button column keeps the rescan button flush right at
            // whatever width the panel has.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titlePanel.Children.Add(new TextBlock {
                Text = "节点", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CText),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Kept as a field so the count can be rewritten in place; it starts at "0" until other
            // code sets it.
            peerCount = new TextBlock {
                Text = "0", FontSize = 10, Foreground = Hex(CMute),
                Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas")
            };
            titlePanel.Children.Add(peerCount);
            Grid.SetColumn(titlePanel, 0);
            head.Children.Add(titlePanel);

            // —— 重新扫描
            Border scan = new Border {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "重新扫描在线节点"
            };
            scan.Child = new Path {
                Data = Geometry.Parse("M12 5V2L8 6l4 4V7a5 5 0 1 1-5 5H5a7 7 0 1 0 7-7z"),
                Fill = Hex(CMute), Width = 13, Height = 13, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The hover effect needs a non-null Background; with the Transparent brush the whole
            // 26×26 square, not just the icon, reacts to the mouse and to clicks.
            scan.MouseEnter += (s, e) => scan.Background = Hex(CPanel2);
            scan.MouseLeave += (s, e) => scan.Background = Brushes.Transparent;
            // The list is re-rendered first, then the toast text is picked from engine.Online at
            // the moment of the click: one message when online, the retry message otherwise. The
            // toast does not wait for any new peer data.
            scan.MouseLeftButtonUp += (s, e) => {
                RenderPeers();
                Toast(engine.Online ? "已从信令服务器刷新在线节点" : "信令未连接，正在重试…");
            };
            Grid.SetColumn(scan, 1);
            head.Children.Add(scan);

            // —— 节点列表滚动区
            ScrollViewer scroll = new ScrollViewer {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8, 2, 8, 0)
            };
            Grid.SetRow(scroll, 1);
            colGrid.Children.Add(scroll);
            // peerPanel is the list container other code fills. The viewer shows a vertical bar
            // only when its content is taller than the star row.
            peerPanel = new StackPanel { };
            scroll.Content = peerPanel;

            // —— 合并卡：体征
            StackPanel footBox = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
            Grid.SetRow(footBox, 2);
            colGrid.Children.Add(footBox);
            Border merge = new Border {
                Background = Hex("#FF0F141E"), CornerRadius = new CornerRadius(10), BorderBrush = Hex(CLine),
                BorderThickness = new Thickness(1), Padding = new Thickness(6, 8, 6, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid mg = new Grid();
            merge.Child = mg;
            // Three equal star columns split the card width evenly. For example, 200 px of inner
            // width gives each count about 66.7 px.
            for (int i = 0; i < 3; i++)
                mg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // StatCell returns only the number TextBlock, so these fields let the
            // sent/received/failed counts be updated while the captions stay fixed.
            stOut  = StatCell(mg, 0, "0", "发出", CSignal);
            stIn   = StatCell(mg, 1, "0", "接收", CAccent);
            stFail = StatCell(mg, 2, "0", "异常", CDanger);
            // The stats card goes into footBox before the settings card, so it sits above it at
            // the bottom of the column.
            footBox.Children.Add(merge);

            // —— 会话合并卡：本机配置 + 会话体征
            Border me = new Border {
                Background = Hex(CPanel), CornerRadius = new CornerRadius(10), BorderBrush = Hex(CLine),
                BorderThickness = new Thickness(1), Padding = new Thickness(10, 9, 10, 9),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "点击修改本机设置"
            };
            {
                // A single Auto row. The grid only wraps meBody so that hit testing can be
                // switched off for the whole content at once.
                Grid meGrid = new Grid();
                meGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // 子控件不截获点击 → 整卡均是可点击的「打开配置」
                meGrid.IsHitTestVisible = false;
                me.Child = meGrid;

                Grid meBody = new Grid();
                // Columns are 30 px for the avatar, star for the name and room text, and Auto for
                // the gear, so the gear is always right-aligned and the text takes the remaining
                // width.
                meBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                meBody.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                meBody.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetRow(meBody, 0);
                meGrid.Children.Add(meBody);

                Border meAv = new Border {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(7), Background = Hex("#FF2A3550"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // myName sits inside the 26×26 avatar square and is kept as a field so its text
                // can be replaced later.
                myName = new TextBlock {
                    Text = "我", FontSize = 12, Foreground = Hex(CText), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                meAv.Child = myName;
                Grid.SetColumn(meAv, 0);
                meBody.Children.Add(meAv);

                StackPanel meNameBox = new StackPanel { Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                {
                    StackPanel roomLine = new StackPanel { Orientation = Orientation.Horizontal };
                    roomLine.Children.Add(new TextBlock {
                        Text = "本机房间：", FontSize = 11.5, Foreground = Hex(CText), VerticalAlignment = VerticalAlignment.Center
                    });
                    // roomLabel and meSub start as "----" and "未连接" and are overwritten through
                    // their fields; only the value part of the room line is a field, and the
                    // caption is fixed.
                    roomLabel = new TextBlock {
                        Text = "----", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Hex(CAccent),
                        FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center
                    };
                    roomLine.Children.Add(roomLabel);
                    meNameBox.Children.Add(roomLine);
                    meSub = new TextBlock {
                        Text = "未连接", FontSize = 9.5, Foreground = Hex(CMute), FontFamily = new FontFamily("Consolas"),
                        Margin = new Thickness(0, 2, 0, 0)
                    };
                    meNameBox.Children.Add(meSub);
                    Grid.SetColumn(meNameBox, 1);
                    meBody.Children.Add(meNameBox);

                    Path gear = new Path {
                        Data = Geometry.Parse("M12 8.5a3.5 3.5 0 1 0 0 7 3.5 3.5 0 0 0 0-7zm8 3.5c0 .6-.05 1.1-.15 1.6l1.7 1.3-1.6 2.8-2-.8c-.8.7-1.7 1.2-2.7 1.6l-.3 2.1h-3.2l-.3-2.1c-1-.3-1.9-.9-2.7-1.6l-2 .8-1.6-2.8 1.7-1.3a8 8 0 0 1 0-3.2L4.8 9.1l1.6-2.8 2 .8c.8-.7 1.7-1.2 2.7-1.6l.3-2.1h3.2l.3 2.1c1 .3 1.9.9 2.7 1.6l2-.8 1.6 2.8-1.7 1.3c.1.5.15 1 .15 1.7z"),
                        Fill = Hex(CMute), Width = 13, Height = 13, Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
                    };
                    Grid.SetColumn(gear, 2);
                    meBody.Children.Add(gear);
                    // Hover changes only the border brush; the layout size is unchanged because
                    // the thickness stays at 1.
                    me.MouseEnter += (s, e) => me.BorderBrush = Hex(CLineLit);
                    me.MouseLeave += (s, e) => me.BorderBrush = Hex(CLine);
                    // Opens settings with the argument false; every click on the card goes through
                    // this single handler because the children never receive the click.
                    me.MouseLeftButtonUp += (s, e) => ShowConfig(false);
                    footBox.Children.Add(me);
                }
            }
        }

        /// <summary>
        /// Adds a centered number-over-caption stack to column `col` of `parent` and returns the
        /// number TextBlock. The caller must have created that column already, or Grid clamps the
        /// cell into the last existing column. The color applies only to the number; the caption
        /// always uses CMute.
        /// </summary>
        private TextBlock StatCell(Grid parent, int col, string value, string label, string color) {
            StackPanel cell = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock num = new TextBlock {
                Text = value, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Hex(color),
                HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Consolas")
            };
            cell.Children.Add(num);
            cell.Children.Add(new TextBlock {
                Text = label, FontSize = 9, Foreground = Hex(CMute), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(cell, col);
            parent.Children.Add(cell);
            return num;
        }

        // ====================== 中栏：传输链路（视觉核心） ======================
        private void BuildLinkPanel(Grid main) {
            // The gradient runs at 90 degrees, that is from the top colour to the bottom colour.
            Border card = new Border {
                CornerRadius = new CornerRadius(12),
                BorderBrush = Hex(CLine), BorderThickness = new Thickness(1),
                Background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString("#FF141B28"),
                    (Color)ColorConverter.ConvertFromString("#FF0E141F"), 90)
            };
            Grid.SetRow(card, 0);
            main.Children.Add(card);

            Grid cardGrid = new Grid();
            // A 1-pixel margin keeps child content inside the card's 1-pixel border.
            cardGrid.Margin = new Thickness(1);
            card.Child = cardGrid;
            // 38 px status row, star link area, 26 px bottom bar; only the middle row grows with
            // the window.
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });     // 状态行
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 链路区
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });  // 底栏

            // —— 状态行
            Grid topBar = new Grid();
            Grid.SetRow(topBar, 0);
            cardGrid.Children.Add(topBar);
            topBar.Margin = new Thickness(16, 0, 16, 0);
            // Title, star spacer, state, disconnect: the empty star column 1 pushes the state box
            // and the button to the right edge.
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel ltitle = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ltitle.Children.Add(new TextBlock {
                Text = "链路", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CText),
                VerticalAlignment = VerticalAlignment.Center
            });
            ltitle.Children.Add(new TextBlock {
                Text = "LINK", FontSize = 9.5, Foreground = Hex(CMute),
                Margin = new Thickness(7, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas")
            });
            Grid.SetColumn(ltitle, 0);
            topBar.Children.Add(ltitle);

            StackPanel stateBox = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // 6×6 with corner radius 3 draws a circle, used as the state indicator next to
            // lkState.
            lkDot = new Border {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Hex(CMute),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0)
            };
            stateBox.Children.Add(lkDot);
            lkState = new TextBlock { Text = "未连接", FontSize = 11, Foreground = Hex(CMute), VerticalAlignment = VerticalAlignment.Center };
            stateBox.Children.Add(lkState);
            lkElapsed = new TextBlock { Text = "", FontSize = 11, Foreground = Hex(CMute), Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            stateBox.Children.Add(lkElapsed);
            Grid.SetColumn(stateBox, 2);
            topBar.Children.Add(stateBox);

            // Starts collapsed, so its Auto column measures zero width and the state box sits at
            // the right edge until other code shows the button.
            lkHangup = new Border {
                Height = 22, Padding = new Thickness(9, 0, 9, 0), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), BorderBrush = Hex(CLine), Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0), Visibility = Visibility.Collapsed
            };
            TextBlock lkHangupLabel = new TextBlock { Text = "断开", FontSize = 10.5, Foreground = Hex(CDim), VerticalAlignment = VerticalAlignment.Center };
            lkHangup.Child = lkHangupLabel;
            // Hover tints background, border and label together; MouseLeave restores exactly these
            // three values, so the two handlers must stay in step.
            lkHangup.MouseEnter += (s, e) => { lkHangup.Background = Hex("#FF2A1A20"); lkHangup.BorderBrush = Hex("#FF4A2530"); lkHangupLabel.Foreground = Hex(CDanger); };
            lkHangup.MouseLeave += (s, e) => { lkHangup.Background = Brushes.Transparent; lkHangup.BorderBrush = Hex(CLine); lkHangupLabel.Foreground = Hex(CDim); };
            // Disconnect is handled entirely by HangupLink; this handler only forwards the click.
            lkHangup.MouseLeftButtonUp += (s, e) => HangupLink();
            Grid.SetColumn(lkHangup, 3);
            topBar.Children.Add(lkHangup);

            // —— 链路区：左 本机 · 中间传输区 · 右 对端；最右侧为吞吐
            Grid linkRow = new Grid { Margin = new Thickness(16, 0, 16, 0) };
            Grid.SetRow(linkRow, 1);
            cardGrid.Children.Add(linkRow);
            linkContent = linkRow;
            // Columns are 1.15*, 1 px and 1*. The middle column gets no child here, so it adds
            // only a 1-pixel gap. For example, 431 px of width leaves 430 px for the star columns:
            // 230 for the transfer side and 200 for the throughput side.
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            linkRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 左：本机（自身）
            Grid leftCol = new Grid();
            Grid.SetColumn(leftCol, 0);
            linkRow.Children.Add(leftCol);
            // Two 76 px node columns with a star column between them, so the transfer strip
            // absorbs all width changes and the node blocks keep a fixed size.
            leftCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            leftCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            leftCol.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });

            // No column is set on the node BuildNode returns, so it lands in column 0. It must
            // stay the first child because later code reaches the peer node by index.
            leftCol.Children.Add(BuildNode("本机", true, out lkLocalSub));

            // 中：传输信号 + 速率（居中）
            Grid xferCol = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            Grid.SetColumn(xferCol, 1);
            leftCol.Children.Add(xferCol);
            // Star, Auto, star rows center the track vertically. The speed card in row 0 is
            // bottom-aligned, so it always rests just above the track.
            xferCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            xferCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            xferCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid sigRow = new Grid { Height = 30, VerticalAlignment = VerticalAlignment.Center };
            xferCol.Children.Add(sigRow);
            Grid.SetRow(sigRow, 1);
            // A 30-tall rectangle with radius 15 draws a pill-shaped track behind the animated
            // dashes.
            sigRow.Children.Add(new Rectangle { Height = 30, RadiusX = 15, RadiusY = 15, Fill = Hex("#FF0B1119"), Stroke = Hex("#FF1E2838"), StrokeThickness = 1 });
            Rectangle glow = new Rectangle {
                Height = 8, RadiusX = 4, RadiusY = 4, Fill = Hex(CSignal), Opacity = 0.07,
                Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            };
            sigRow.Children.Add(glow);
            Rectangle flow = new Rectangle {
                Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                Margin = new Thickness(16, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center,
                Stroke = Hex(CSignal), StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 1.1, 2.3 },
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            };
            sigRow.Children.Add(flow);
            // The animation moves the offset by exactly one 10.2 px period every 0.55 s and then
            // restarts. The restart lands on an identical pattern, so the loop shows no jump; the
            // apparent speed is about 18.5 px/s.
            DoubleAnimation flowAnim = new DoubleAnimation(0, -10.2, new Duration(TimeSpan.FromSeconds(0.55)));
            flowAnim.RepeatBehavior = RepeatBehavior.Forever;
            flow.BeginAnimation(Shape.StrokeDashOffsetProperty, flowAnim);

            // 速率卡：浮在链路上方，为下方信号留出纯净走廊
            Border speedCard = new Border {
                Background = Hex("#FF101A24"), BorderBrush = Hex("#3322E3A6"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2)
            };
            StackPanel speedLine = new StackPanel { Orientation = Orientation.Horizontal };
            // lkSpeed holds only the number; the " MB/s" unit is a separate fixed TextBlock, so
            // updates must write a bare number.
            lkSpeed = new TextBlock {
                Text = "12.4", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Hex(CSignal),
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center
            };
            speedLine.Children.Add(lkSpeed);
            speedLine.Children.Add(new TextBlock {
                Text = " MB/s", FontSize = 9, Foreground = Hex("#FF6FBF9E"), VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas")
            });
            speedCard.Child = speedLine;
            Grid.SetRow(speedCard, 0);
            speedCard.VerticalAlignment = VerticalAlignment.Bottom;
            speedCard.Margin = new Thickness(0, 0, 0, 2);
            xferCol.Children.Add(speedCard);

            // 右：对端
            leftCol.Children.Add(BuildNode("张三", false, out lkPeerSub));
            (leftCol.Children[2] as Grid).HorizontalAlignment = HorizontalAlignment.Right;
            // The peer node is moved into the right 76 px column and right-aligned, mirroring the
            // local node on the left.
            Grid.SetColumn(leftCol.Children[2], 2);
            // The peer name label is fetched from the built node after it is placed, so lkPeerName
            // refers to the TextBlock inside that node.
            lkPeerName = FindNodeLabel(leftCol.Children[2] as Grid);

            // 右侧：吞吐数字 + 曲线
            Grid rightCol = new Grid { Margin = new Thickness(20, 0, 0, 0) };
            // Column 2 of linkRow is the 1* side; the 20 px left margin separates the throughput
            // area from the transfer strip.
            Grid.SetColumn(rightCol, 2);
            linkRow.Children.Add(rightCol);
            // Auto row for the figures, star row for the graph. The graph's Root has a fixed
            // height of 62, so the star row only adds empty space below it.
            rightCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rightCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            StackPanel thruNum = new StackPanel();
            Grid.SetRow(thruNum, 0);
            rightCol.Children.Add(thruNum);
            StackPanel thruLine = new StackPanel { Orientation = Orientation.Horizontal };
            thruNum.Children.Add(thruLine);
            thruLine.Children.Add(new TextBlock {
                Text = "吞吐", FontSize = 10, Foreground = Hex(CMute),
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 8, 4)
            });
            // A single TextBlock holds the whole traffic string, so updates replace it as one
            // formatted text.
            lkTraffic = new TextBlock {
                Text = "4.2 GB / 9.6 GB", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Hex(CText),
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Bottom
            };
            thruLine.Children.Add(lkTraffic);
            spark = new Spark();
            spark.Root.Height = 62;
            spark.Root.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(spark.Root, 1);
            rightCol.Children.Add(spark.Root);

            // —— 底栏
            Grid bottomBar = new Grid();
            bottomBar.Margin = new Thickness(16, 0, 16, 0);
            Grid.SetRow(bottomBar, 2);
            cardGrid.Children.Add(bottomBar);
            // Auto chips and a star ticker column: the chips keep their natural width, and the
            // ticker gets the rest.
            bottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            StackPanel chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            chips.Children.Add(Chip("TLS 1.3", "#FF1A2436", "#FF8FB6E8"));
            chips.Children.Add(Chip("SHA-256 7F:2C", "#FF1A2436", "#FF8FB6E8"));
            // Latency is a plain TextBlock inside the chip row rather than a chip, so it can be
            // updated through lkLatency.
            lkLatency = new TextBlock { Text = "往返 2ms", FontSize = 10, Foreground = Hex(CMute), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            chips.Children.Add(lkLatency);
            Grid.SetColumn(chips, 0);
            bottomBar.Children.Add(chips);
            // Right-aligned with character ellipsis: text longer than the remaining width is cut
            // with "…" instead of pushing into the chips.
            lkTicker = new TextBlock {
                Text = "", FontSize = 10, Foreground = Hex("#FF6E7B91"),
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
                FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(lkTicker, 1);
            bottomBar.Children.Add(lkTicker);
            // linkContent and linkFoot keep the middle and bottom rows reachable; these are
            // exactly the rows the gate overlay covers.
            linkFoot = bottomBar;

            // —— 门层置于最后以显示在最上层
            linkGate = BuildLinkGate();
            cardGrid.Children.Add(linkGate);
        }


        private Grid BuildLinkGate() {
            // Starts collapsed, so the normal link view shows until other code makes the gate
            // visible. The 16 px side margins match linkRow and bottomBar.
            Grid g = new Grid { Margin = new Thickness(16, 0, 16, 0), Visibility = Visibility.Collapsed };
            Grid.SetRow(g, 1);
            // Spanning rows 1–2 covers the link area and bottom bar but leaves the status row,
            // with its state text and disconnect button, visible and clickable.
            Grid.SetRowSpan(g, 2);
            // The four panels share one cell and overlap. If several are visible at once, the one
            // added later draws on top, with the "none" panel topmost.
            g.Children.Add(BuildGateConfirm());
            g.Children.Add(BuildGateProgress());
            g.Children.Add(BuildGateFail());
            g.Children.Add(BuildGateNone());
            return g;
        }
    }
}
