/*
 * A Windows Forms window for editing wallpaper settings. It loads one Settings object from Storage
 * and mirrors it into combo boxes and a checkbox. Before every save, server submission, exclusion
 * or apply run, ReadOptions writes those controls back into the object. Images live in
 * per-resolution group folders under the theme image root: RefreshGroups builds the group list,
 * RefreshFiles lists that group's images minus the excluded ones, and Preview loads the selected
 * one. The busy flag keeps the long operations from overlapping and blocks closing, while the
 * dirty property tracks unsaved edits and redraws the context banner. When a smoke output folder
 * is given, the form runs an invisible scripted self-check after Shown and then closes itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TorvaRix.DeskTop
{
    sealed class SettingsForm : Form
    {
        /// <summary>
        /// Settings directory passed to every Storage and ServerSettings call; all local, shared
        /// and standalone paths are derived from it.
        /// </summary>
        readonly string directory;
        /// <summary>
        /// Output folder for the scripted self-check, or null for normal use; when set, the close
        /// prompts are skipped and the window is made invisible.
        /// </summary>
        readonly string smoke;
        /// <summary>
        /// Two-line banner in layout row 1, rewritten by UpdateContext whenever dirty is assigned
        /// through the property.
        /// </summary>
        readonly Label context = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = SettingsUi.Ink };
        readonly ToolTip hints = new ToolTip { AutoPopDelay = 20000 };
        /// <summary>
        /// Working draft that the event handlers and ReadOptions change in place; UseShared
        /// replaces it wholesale, and Root and the theme paths are recomputed from it on each
        /// access.
        /// </summary>
        Settings cfg;
        /// <summary>
        /// Holds the pending server request id and the submit, query and response times between
        /// SaveServer, QuerySave and ShowSaveReply; it is disposed in Dispose.
        /// </summary>
        readonly ServerSettings server = new ServerSettings();
        readonly TextBox rootBox = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
        readonly ComboBox theme = Combo();
        readonly ComboBox season = Combo();
        readonly ComboBox mode = Combo();
        readonly ComboBox fallback = Combo();
        readonly ComboBox position = Combo();
        readonly ComboBox group = Combo();
        readonly CheckBox primary = new CheckBox { Text = "주 모니터만 적용", AutoSize = true };
        /// <summary>
        /// MultiExtended lets RemoveSelected exclude several images at once, and the self-check
        /// fails if this mode is changed.
        /// </summary>
        readonly ListBox files = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, SelectionMode = SelectionMode.MultiExtended };
        readonly PictureBox preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(229, 236, 245) };
        readonly Label info = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        readonly Label monitors = new Label { AutoSize = true, ForeColor = Color.FromArgb(88, 108, 133), Padding = new Padding(0, 4, 0, 6) };
        readonly ResultView status = new ResultView { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        /// <summary>
        /// Hidden until ShowSavePercent first runs; SaveServer hides it again in its finally block.
        /// </summary>
        readonly ProgressBar saveProgress = new ProgressBar { Dock = DockStyle.Bottom, Height = 16, Maximum = 100, Visible = false, MarqueeAnimationSpeed = 25 };
        Button serverSaveButton, querySaveButton;
        /// <summary>
        /// Clone of cfg taken when a server save starts; after a confirmed save ShowSaveReply
        /// writes this clone, not the live cfg, to the local settings file.
        /// </summary>
        Settings submittedDraft;
        /// <summary>
        /// Set for the duration of server save, query, folder import and apply runs; each of them
        /// returns at once while it is set, and FormClosing cancels while it is set.
        /// </summary>
        bool busy;
        bool changed;
        TableLayoutPanel savePaths;
        /// <summary>
        /// Assigning through this property also refreshes the banner; ShowSaveReply writes the
        /// backing field directly so that it can call UpdateContext only once.
        /// </summary>
        bool dirty
        {
            get { return changed; }
            set { changed = value; UpdateContext(); }
        }

        /// <summary>
        /// Recomputes the banner from three inputs: standalone mode, the dirty flag and the server
        /// session state. Example: not standalone with no local file, the read path is DeskTop.json
        /// in the settings directory; if that is also missing, the source is shown as defaults. The
        /// tooltip lists the read path, the real save path and the previous locations.
        /// </summary>
        void UpdateContext()
        {
            bool standalone = Storage.IsStandalone(directory);
            // The local file is read when running standalone or when it exists; otherwise the
            // shared DeskTop.json in the settings directory is used.
            string read = standalone || File.Exists(Storage.LocalSettingsPath(directory)) ? Storage.LocalSettingsPath(directory) : Path.Combine(directory, "DeskTop.json");
            // The first line shows the unsaved or unchanged state, then the connection mode; the
            // second line shows which file the settings came from and where a save will go, plus a
            // note about previous locations when standalone.
            context.Text = "현재 자리 편집 · " + (dirty ? "미저장" : "변경 없음") + " · " + (standalone ? "독립 실행 · 제품 폴더" : server.SessionReady ? "ETC 편집 응답 확인 · 서버 결과 별도" : ServerSettings.Available(directory) ? "ETC 서버 미확인" : "기존 설정 경로 · ETCLauncher 없음") + Environment.NewLine +
                "설정 출처: " + (File.Exists(read) ? standalone ? "독립 파일 · DeskTop.standalone.json" : read == Storage.LocalSettingsPath(directory) ? "현재 자리 파일 · DeskTop.local.json" : "기준 파일 · DeskTop.json" : "기본값 (저장된 설정 없음)") + (standalone ? " · 저장: 제품 폴더" + Environment.NewLine + "이전 AppData·기준 설정은 보존됩니다. 아래 이전 위치를 확인하세요 (자동 읽기·이전 없음)."
                : " · 저장: 현재 자리 (AppData)");
            hints.SetToolTip(context, "읽은 설정: " + read + Environment.NewLine + "실제 저장: " + Storage.LocalSettingsPath(directory) + Environment.NewLine + "이전 위치: " + Storage.PreviousLocations(directory));
        }

        /// <summary>
        /// DropDownList stops typing, so SelectedIndex is the only input, and it is mapped by
        /// position to the fixed key arrays used throughout the form.
        /// </summary>
        static ComboBox Combo() { return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; }
        static Button Button(string text, Action click, bool accent = false) { return SettingsUi.Action(text, click, accent); }
        static void StyleTabs(TabControl tabs) { SettingsUi.Tabs(tabs); }
        /// <summary>
        /// Group list item that pairs a folder key with a display label; ToString returns the
        /// label, so the combo shows it while SelectedGroup reads Key.
        /// </summary>
        sealed class ResolutionChoice
        {
            public readonly string Key, Label;
            public ResolutionChoice(string key, string label) { Key = key; Label = label; }
            public override string ToString() { return Label; }
        }
        /// <summary>
        /// Builds the whole window from the loaded cfg. Controls are filled from cfg before any
        /// change handlers are attached, so the initial selections neither mark the draft dirty nor
        /// rebuild the groups. Monitor lookup and group filling wait for Shown.
        /// </summary>
        public SettingsForm(string directory, string smoke)
        {
            this.directory = directory;
            this.smoke = smoke;
            cfg = Storage.LoadSettings(directory);
            Text = "TorvaRix DeskTop · " + Program.DisplayVersion;
            Font = new Font("맑은 고딕", 9.5f);
            BackColor = SettingsUi.Body;
            ForeColor = SettingsUi.Ink;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1040, 800);
            MinimumSize = new Size(900, 720);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // If the icon cannot be extracted from the executable, the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(12) };
            // Five rows: title, context banner (68 px when standalone for its longer text, else
            // 46), tabs filling the rest, status at 48 px, and the bottom buttons. The details
            // button toggles row 3 between 48 and 144.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Storage.IsStandalone(directory) ? 68 : 46)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);
            layout.Controls.Add(context, 0, 1);
            UpdateContext();
            var title = new Label { Text = "DESKTOP  /  바탕화면 설정", Dock = DockStyle.Fill, BackColor = SettingsUi.Navy, ForeColor = Color.White, Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) };
            layout.Controls.Add(title, 0, 0);
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding=new Point(18,6) };
            var images = new TabPage("01  테마 · 이미지") { BackColor=SettingsUi.Body, Padding=new Padding(10) };
            var display = new TabPage("02  표시 · 적용") { BackColor = SettingsUi.Body, Padding = new Padding(16) };
            var save = new TabPage("03  저장 · 서버") { BackColor = SettingsUi.Body, Padding = new Padding(16) };
            tabs.TabPages.AddRange(new[] { images, display, save });
            StyleTabs(tabs);
            layout.Controls.Add(tabs, 0, 2);

            var imagePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
            imagePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            imagePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            imagePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            imagePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            images.Controls.Add(imagePanel);
            var paths = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
            paths.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            paths.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            paths.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The header label spans all three columns, above the textbox and its two buttons.
            paths.Controls.Add(new Label { Text = "이미지 저장 폴더  ·  가져온 이미지는 아래 폴더에 해상도별로 복사됩니다", AutoSize = true }, 0, 0); paths.SetColumnSpan(paths.GetControlFromPosition(0, 0), 3);
            paths.Controls.Add(rootBox, 0, 1); paths.Controls.Add(Button("저장 폴더 선택", ChooseRoot), 1, 1); paths.Controls.Add(Button("폴더 열기", OpenRoot), 2, 1);
            imagePanel.Controls.Add(paths, 0, 0);

            theme.Items.AddRange(new object[] { "사용자 구성 · 기존 이미지 모음", "게임", "계절" });
            // The key array must list the keys in the same order as the items above; a stored
            // value not in the array gives -1, which leaves the combo with no selection.
            theme.SelectedIndex = Array.IndexOf(new[] { "Custom", "Game", "Season" }, cfg.Theme);
            season.Items.AddRange(new object[] { "봄", "여름", "가을", "겨울" });
            season.SelectedIndex = Array.IndexOf(new[] { "Spring", "Summer", "Autumn", "Winter" }, cfg.Season);
            var themeRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            themeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            themeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            themeRow.Controls.Add(new Label { Text = "바탕화면 테마", AutoSize = true }, 0, 0);
            themeRow.Controls.Add(new Label { Text = "계절 선택 · 계절 테마일 때 사용", AutoSize = true }, 1, 0);
            themeRow.Controls.Add(theme, 0, 1); themeRow.Controls.Add(season, 1, 1);
            imagePanel.Controls.Add(themeRow, 0, 1);

            mode.Items.AddRange(new object[] { "무작위 · 직전 이미지 제외", "순서대로 · 파일명 기준", "지정 이미지 · 해상도별 한 장" });
            mode.SelectedIndex = Array.IndexOf(new[] { "Random", "Sequential", "Fixed" }, cfg.Selection);
            fallback.Items.Add("일치 이미지 없으면 전체에서 무작위");
            // Only one fallback choice exists; ReadOptions writes nothing from this combo, and the
            // self-check confirms that cfg.Fallback survives a save unchanged.
            fallback.SelectedIndex = 0;
            position.Items.AddRange(new object[] { "채우기", "맞추기", "가운데", "늘이기" });
            position.SelectedIndex = Array.IndexOf(new[] { "Fill", "Fit", "Center", "Stretch" }, cfg.Position);
            primary.Checked = cfg.PrimaryOnly;
            var rules = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
            for (int i = 0; i < 3; i++) rules.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            rules.Controls.Add(new Label { Text = "이미지 선택 방식", AutoSize = true }, 0, 0);
            rules.Controls.Add(new Label { Text = "해상도 대체 정책", AutoSize = true }, 1, 0);
            rules.Controls.Add(new Label { Text = "맞춤 방식 · Windows 전체 모니터 공통", AutoSize = true }, 2, 0);
            rules.Controls.Add(mode, 0, 1); rules.Controls.Add(fallback, 1, 1); rules.Controls.Add(position, 2, 1);
            imagePanel.Controls.Add(rules, 0, 2);

            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            // The file list column is fixed at 310 px and the preview takes the remaining width.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var leftPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(0, 0, 10, 0) };
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            leftPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            content.Controls.Add(leftPanel, 0, 0);
            leftPanel.Controls.Add(group, 0, 0);
            leftPanel.Controls.Add(files, 0, 1);
            var imageButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            imageButtons.Controls.Add(Button("파일 자동 분류", Import, false));
            imageButtons.Controls.Add(Button("폴더 자동 분류", ImportFolder, false));
            imageButtons.Controls.Add(Button("복수 선택 제외", RemoveSelected, false));
            leftPanel.Controls.Add(imageButtons, 0, 2);
            leftPanel.Controls.Add(Button("이 해상도에 지정", SetFixed, true), 0, 3);
            var rightPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            rightPanel.Controls.Add(preview, 0, 0);
            rightPanel.Controls.Add(info, 0, 1);
            content.Controls.Add(rightPanel, 1, 0);
            imagePanel.Controls.Add(content, 0, 3);

            var displayPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            displayPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 54)); displayPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 80)); displayPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            display.Controls.Add(displayPanel);
            var options = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            options.Controls.Add(primary); options.Controls.Add(monitors);
            displayPanel.Controls.Add(options);
            displayPanel.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 8, 0, 0), ForeColor = SettingsUi.Ink, Text = "현재 선택한 테마와 해상도 규칙을 이 PC에 적용합니다.\r\n‘변경 없이 진단’은 실제 바탕화면을 바꾸지 않고 선택 결과와 파일 상태만 확인합니다." });
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // Apply uses the current controls without saving, Run(true) only diagnoses, and
            // refresh rebuilds the groups while keeping the current one selected.
            actions.Controls.Add(Button("지금 적용 (저장 안 함)", () => Run(false), true));
            actions.Controls.Add(Button("변경 없이 진단", () => Run(true), false));
            actions.Controls.Add(Button("목록 새로고침", () => RefreshGroups(SelectedGroup()), false));
            displayPanel.Controls.Add(actions);

            // Server availability decides whether the server save button starts enabled and
            // whether the console and shared-settings buttons are added at all.
            bool hasServer = ServerSettings.Available(directory);
            var savePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            savePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 88)); savePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); savePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            save.Controls.Add(savePanel);
            savePanel.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Padding = new Padding(0, 8, 0, 0), ForeColor = SettingsUi.Ink, Text = Storage.IsStandalone(directory) ? "독립 설정은 제품 폴더에 저장합니다. 이전 설정은 자동 이전하지 않습니다.\r\n실제 저장·이미지 위치와 이전 위치 안내를 확인하세요." : hasServer ? "ETC 서버 저장 후보 · 연결 상태 미확인\r\n현재 자리 저장은 이 PC의 실행 옵션만 저장합니다. 매장 서버 적용은 인증 후 공용 설정과 사용 이미지 목록을 등록 서버에 동기화합니다." : "독립 실행 · ETCLauncher 없음\r\n설정은 이 PC에만 저장됩니다. 전체 적용하려면 DeskTop 설정과 Images 폴더를 각 PC의 같은 위치에 배치하세요." });
            var saveActions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
            saveActions.Controls.Add(Button("현재 자리 저장", Save, true));
            serverSaveButton = Button("매장 서버 저장", SaveServer); serverSaveButton.Enabled = hasServer; saveActions.Controls.Add(serverSaveButton);
            // The query button starts disabled; UpdateSaveButtons enables it only once a pending
            // request id exists.
            querySaveButton = Button("이 저장 요청 상태 조회", QuerySave); querySaveButton.Enabled = false; saveActions.Controls.Add(querySaveButton);
            if (Storage.IsStandalone(directory)) saveActions.Controls.Add(Button("이전 설정 위치", () => MessageBox.Show(this, Storage.PreviousLocations(directory) + Environment.NewLine + "자동 읽기·이전·삭제하지 않습니다. 기존 설정은 원래 위치에 보존됩니다.", "이전 설정 안내")));
            if (hasServer)
            {
                saveActions.Controls.Add(Button("서버 설정 관리", OpenServerConsole));
                saveActions.Controls.Add(Button("공용 설정 사용", UseShared));
            }
            savePanel.Controls.Add(saveActions);
            // Flat label and value pairs; the second value keeps only the first line of the
            // previous locations, and RefreshGroups later rewrites the textbox it reads from cell
            // (1,2) of this grid with the current image root.
            savePaths = SettingsUi.Paths(new[] { "실제 설정 저장", Storage.LocalSettingsPath(directory), Storage.IsStandalone(directory) ? "이전 설정" : "공용 기준", Storage.PreviousLocations(directory).Split(new[]{Environment.NewLine}, StringSplitOptions.None)[0], "이미지 원본", Root });
            savePanel.Controls.Add(savePaths);
            var resultPanel = new Panel { Dock = DockStyle.Fill };
            // The progress bar docks at the bottom of the same panel as the status view, so it
            // appears under the text only while it is visible.
            resultPanel.Controls.Add(status); resultPanel.Controls.Add(saveProgress);
            layout.Controls.Add(resultPanel, 0, 3);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = Button("닫기", Close); bottom.Controls.Add(close);
            // Toggles the status details and resizes row 3 between 48 and 144 px so the expanded
            // details have room.
            bottom.Controls.Add(Button("자세히보기", () => { status.ToggleDetails(); layout.RowStyles[3].Height = layout.RowStyles[3].Height > 48 ? 48 : 144; }));
            // Esc triggers the close button, so it goes through the same FormClosing checks.
            CancelButton = close;
            layout.Controls.Add(bottom, 0, 4);
            group.SelectedIndexChanged += (s, e) => RefreshFiles();
            files.SelectedIndexChanged += (s, e) => Preview();
            // Theme changes switch the image folder, so the groups are rebuilt with no preferred
            // key and the primary monitor's resolution is selected again; season is usable only
            // under the Season theme.
            theme.SelectedIndexChanged += (s, e) => { if (theme.SelectedIndex < 0) return; cfg.Theme = new[] { "Custom", "Game", "Season" }[theme.SelectedIndex]; season.Enabled = cfg.Theme == "Season"; dirty = true; RefreshGroups(null); };
            // The season choice rebuilds the groups only while the Season theme is active;
            // otherwise it is just recorded.
            season.SelectedIndexChanged += (s, e) => { if (season.SelectedIndex < 0) return; cfg.Season = new[] { "Spring", "Summer", "Autumn", "Winter" }[season.SelectedIndex]; dirty = true; if (cfg.Theme == "Season") RefreshGroups(null); };
            // These controls only mark the draft dirty; their values reach cfg later through
            // ReadOptions.
            mode.SelectedIndexChanged += (s, e) => dirty = true; fallback.SelectedIndexChanged += (s, e) => dirty = true; position.SelectedIndexChanged += (s, e) => dirty = true; primary.CheckedChanged += (s, e) => dirty = true;
            season.Enabled = cfg.Theme == "Season";
            // The monitor query and group fill run once the window is shown; a failed monitor
            // query leaves its message in the label but the groups are still built. The self-check
            // starts from here.
            Shown += (s, e) => {
                try { using (var wallpaper = new WindowsWallpaper()) monitors.Text = string.Join(" / ", wallpaper.Monitors()); }
                catch (Exception ex) { monitors.Text = "모니터 조회 실패: " + ex.Message; }
                RefreshGroups(null);
                status.Text = "사용자 구성은 기존 해상도 폴더를 그대로 사용합니다. 게임·계절은 선택한 테마 전용 폴더에 저장됩니다." + Environment.NewLine +
                    "매장 서버 저장: 인증 후 설정 + 이미지 저장 · 현재 자리 저장: 로컬 옵션만 저장";
                if (smoke != null) Smoke();
            };
            // Checks run in order: busy cancels silently, then a pending server request needs
            // confirmation, then unsaved edits need confirmation; in smoke mode only the busy
            // check applies.
            FormClosing += (s, e) => {
                if (busy) { e.Cancel = true; return; }
                if (server.PendingRequestId != null && smoke == null && MessageBox.Show(this, "미확인 저장 요청이 있습니다. 먼저 같은 요청 상태를 조회하세요.\r\n요청번호: " + server.PendingRequestId + "\r\n창을 닫으면 조회 정보는 사라집니다. 서버 작업 취소나 완료를 뜻하지 않습니다. 닫을까요?", "미완료 저장 요청", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { e.Cancel = true; return; }
                if (dirty && smoke == null && MessageBox.Show("저장하지 않은 실행 옵션을 버리고 닫을까요? 복사한 이미지 원본은 남으며, 제외 목록은 저장 전 초안입니다.", "DeskTop", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
            };
            // Smoke runs stay invisible and out of the taskbar while the scripted check drives the
            // form.
            if (smoke != null) { Opacity = 0; ShowInTaskbar = false; }
        }

        /// <summary>
        /// Recomputed from cfg on each access, so a new cfg.ImageRoot takes effect immediately
        /// everywhere it is read.
        /// </summary>
        string Root { get { return Storage.ImagesRoot(cfg, directory); } }

        /// <summary>
        /// Runs an action and publishes any exception as a failure, with the full exception text as
        /// details, instead of letting it escape the event handler.
        /// </summary>
        void Protect(Action action)
        {
            try { action(); }
            catch (Exception ex) { status.Publish("실패", UserDisplay.Error(ex, "설정 작업"), ex.ToString()); }
        }

        /// <summary>
        /// Copies the four combos and the checkbox into cfg, then validates. Each array must match
        /// the item order set in the constructor, and each combo needs a selection for its index
        /// lookup.
        /// </summary>
        void ReadOptions()
        {
            cfg.Theme = new[] { "Custom", "Game", "Season" }[theme.SelectedIndex];
            cfg.Season = new[] { "Spring", "Summer", "Autumn", "Winter" }[season.SelectedIndex];
            cfg.Selection = new[] { "Random", "Sequential", "Fixed" }[mode.SelectedIndex];
            cfg.Position = new[] { "Fill", "Fit", "Center", "Stretch" }[position.SelectedIndex]; cfg.PrimaryOnly = primary.Checked;
            cfg.Validate();
        }

        /// <summary>
        /// dirty is cleared only after SaveLocalSettings returns; if it throws, Protect reports the
        /// error and the draft stays marked unsaved.
        /// </summary>
        void Save()
        {
            Protect(() => {
                ReadOptions();
                Storage.SaveLocalSettings(directory, cfg); dirty = false;
                status.Publish("완료", "현재 자리 설정을 저장했습니다. 서버 공용 설정과 실제 바탕화면은 변경하지 않았습니다.", Storage.LocalSettingsPath(directory));
            });
        }

        /// <summary>
        /// Sends the current options and images to the server. It refuses while an earlier request
        /// is still pending, so the same request must be queried instead of resubmitted. The draft
        /// is cloned before any await so edits made during the transfer do not alter what was sent;
        /// the plan is built off the UI thread; SaveAsync reports text and percent through
        /// callbacks, and the reply goes to ShowSaveReply.
        /// </summary>
        async void SaveServer()
        {
            if (busy) return;
            if (server.PendingRequestId != null)
            {
                status.Text = "기존 요청을 먼저 조회하세요. 새 apply를 보내지 않았습니다." + Environment.NewLine + "요청번호: " + server.PendingRequestId;
                return;
            }
            if (MessageBox.Show(this, "현재 옵션과 화면에 남은 사용 이미지를 매장 공용 설정으로 저장할까요?\n서버 비밀번호 인증 후 모든 등록 서버를 같은 이미지 목록으로 동기화합니다.\n화면에서 제외했거나 서버에만 남은 이미지는 서버에서 삭제됩니다. 로컬 원본은 삭제하지 않습니다.\n전체 16MB 제한 없음 · 이미지별 분할 전송 / 중단 시 이어받기.", "DeskTop 서버 미러 동기화", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Stays null until SaveAsync returns, which is how the catch tells a failed transfer
            // from a failure after a confirmed save.
            ServerSettings.SaveReply observedResult = null;
            try {
                ReadOptions();
                Settings draft = Storage.Clone(cfg);
                submittedDraft = draft;
                busy = true;
                SetSaveInputs(this, false);
                ShowSavePercent(null);
                status.Publish("요청", "서버로 보낼 이미지와 설정을 준비합니다. 서버 저장은 아직 확인되지 않았습니다.", "준비 요청 시각: " + UserDisplay.Technical(DateTimeOffset.UtcNow));
                // Building the plan reads image files, so it runs on the thread pool while the
                // form stays responsive.
                var plan = await System.Threading.Tasks.Task.Run(() => ServerSettings.Draft(draft, directory));
                status.Publish("확인대기", "서버 관리 인증과 저장 응답을 확인 중입니다. PC 적용은 별도입니다.", "서버 연결 시도 시각: " + UserDisplay.Technical(DateTimeOffset.UtcNow));
                observedResult = await server.SaveAsync(directory, plan, observed => status.Text = observed, percent => ShowSavePercent(percent));
                ShowSaveReply(observedResult);
            } catch (Exception ex) {
                // The server already confirmed the save, so the exception came from the later
                // display step; the draft's state is left as ShowSaveReply set it.
                if (observedResult != null && observedResult.Saved)
                {
                    status.Publish("확인 필요", "서버 저장 응답은 확인했습니다. 저장 후 화면 처리를 확인하세요.", ex.GetType().Name);
                    return;
                }
                // Any earlier failure keeps the draft marked unsaved and resets the progress bar
                // before the outcome is published.
                dirty = true; /* 런타임 또는 전송 실패는 초안을 버리지 않습니다. */
                saveProgress.Style = ProgressBarStyle.Continuous; saveProgress.Value = 0;
                // With no pending id nothing was submitted, which is a plain failure; with one,
                // the server outcome is unknown and the same request should be queried.
                status.Publish(server.PendingRequestId == null ? "실패" : "확인대기", server.PendingRequestId == null ? "서버 저장 준비 또는 연결을 진행하지 못했습니다. 자세히보기의 이유와 원본·연결을 확인하세요." : "서버 저장 결과를 확인하지 못했습니다. 초안을 유지하고 같은 요청 상태를 조회하세요.", ex + Environment.NewLine + "요청번호: " + server.PendingRequestId);
            } finally { busy = false; SetSaveInputs(this, true); season.Enabled = cfg.Theme == "Season"; saveProgress.Visible = false; UpdateSaveButtons(); UpdateContext(); }
        }
        /// <summary>
        /// When not busy the two buttons are mutually exclusive: a new save is offered only with no
        /// pending request and a reachable server, and a query only while a request is pending.
        /// </summary>
        void UpdateSaveButtons() { serverSaveButton.Enabled = !busy && server.PendingRequestId == null && ServerSettings.Available(directory); querySaveButton.Enabled = !busy && server.PendingRequestId != null; }
        /// <summary>
        /// Asks about the pending request without resubmitting and passes queried=true so the
        /// timestamps are labelled as query results; busy and the inputs are restored the same way
        /// as in SaveServer.
        /// </summary>
        async void QuerySave()
        {
            if (busy) return; busy = true; SetSaveInputs(this, false);
            try { status.Publish("요청", "기존 서버 저장 요청의 상태를 조회합니다. 새 저장은 보내지 않습니다.", "조회 요청 시각: " + UserDisplay.Technical(DateTimeOffset.UtcNow)); ShowSaveReply(await server.QueryAsync(directory), true); }
            catch (Exception ex) { status.Publish("확인대기", "기존 저장 요청의 조회 결과를 확인하지 못했습니다. 연결 상태와 자세히보기를 확인하세요. 새 저장은 보내지 않았습니다.", ex + Environment.NewLine + "요청번호: " + server.PendingRequestId); }
            finally { busy = false; SetSaveInputs(this, true); season.Enabled = cfg.Theme == "Season"; UpdateSaveButtons(); UpdateContext(); }
        }
        /// <summary>
        /// Headings are checked in order: nochange first, then Saved, then partial or pending,
        /// failed, cancelled, else unknown. Example: Status "partial" with Saved false gives the
        /// waiting heading and then the not-saved branch. There are three outcomes: not accepted,
        /// not saved, or saved, the last of which also writes the local settings.
        /// </summary>
        void ShowSaveReply(ServerSettings.SaveReply result, bool queried = false)
        {
            string heading = result.Status == "nochange" ? "변경 없음 확인" : result.Saved ? "서버 저장 확인 완료" : result.Status == "partial" || result.Status == "pending" ? "서버 동기화 대기" : result.Status == "failed" ? "서버 저장 실패" : result.Status == "cancelled" ? "서버 저장 취소" : "서버 저장 결과 미확인";
            status.Text = heading + " · " + result.Message + Environment.NewLine + "요청번호: " + result.RequestId + Environment.NewLine + result.Details +
                Environment.NewLine + ("요청 전송 시도 시각: " + (server.SubmittedAt.HasValue ? UserDisplay.Technical(server.SubmittedAt.Value) : "기록 없음")) +
                Environment.NewLine + ("조회 전송 시도 시각: " + (server.QueriedAt.HasValue ? UserDisplay.Technical(server.QueriedAt.Value) : "조회 없음")) +
                Environment.NewLine + ("응답 수신 시각: " + (server.ResponseAt.HasValue ? UserDisplay.Technical(server.ResponseAt.Value) : "응답 미확인"));
            // A rejected request leaves the draft dirty so it can simply be saved again.
            if (result.ConfirmedNotAccepted)
            {
                dirty = true; status.Publish("실패", "서버 저장 요청이 접수되지 않았습니다. 초안을 유지했습니다. 다시 저장할 수 있습니다.", status.Text + Environment.NewLine + result.Details);
                return;
            }
            // Any other unsaved outcome also stays dirty and takes its state and reason labels
            // from UserDisplay.
            if (!result.Saved)
            {
                dirty = true;
                status.Publish(UserDisplay.ServerState(result.Status, result.Servers), UserDisplay.ServerReason(result.Status, result.Servers, result.Message), status.Text + Environment.NewLine + ((queried ? "조회 결과 표시 시각: " : "요청 결과 표시 시각: ") + UserDisplay.Technical(DateTimeOffset.UtcNow)));
                return;
            }
            // localSaved and stateConfirmed record how far the step below got, so the catch knows
            // whether the local file and the dirty flag can be trusted.
            bool displayFailure = false; bool localSaved = false; bool stateConfirmed = false;
            try
            {
                // Without the submitted clone there is nothing safe to write locally, so this is
                // treated like a failed local save.
                if (submittedDraft == null) throw new IOException("원래 제출 초안을 찾지 못했습니다.");
                // Reads the live controls so the comparison below sees any edits made while the
                // request was in flight.
                ReadOptions();
                // When the reply does not confirm that the current cfg equals the submitted draft,
                // later edits exist and the form stays dirty.
                bool keepsLaterEdit = !ServerSettings.ConfirmsDraft(result, Storage.Bytes(submittedDraft), Storage.Bytes(cfg));
                changed = keepsLaterEdit;
                stateConfirmed = true;
                UpdateContext();
                // Writing the submitted clone, not cfg, keeps the local file equal to what the
                // server accepted and leaves later edits unsaved.
                Storage.SaveLocalSettings(directory, submittedDraft); localSaved = true;
                status.Text += Environment.NewLine + (dirty ? "제출했던 옵션만 현재 자리에 저장 · 이후 편집은 미저장 유지" : "현재 자리 옵션도 저장 · 실제 바탕화면 적용은 별도");
            }
            catch (Exception ex) { displayFailure = !localSaved; /* 요청 재생성과 재제출은 하지 않음 */ if (!localSaved || !stateConfirmed) dirty = true; status.Text += Environment.NewLine + heading + (localSaved ? " · 저장 후 화면 처리 확인 필요: " : " · 현재 자리 저장 실패: ") + ex.GetType().Name; }
            // Reports a plain completion only when the local save succeeded; otherwise it notes
            // that the server save stands but the local save did not.
            status.Publish(displayFailure ? "확인 필요" : "완료", displayFailure ? "서버 저장 응답은 확인했습니다. 서버 재제출은 필요하지 않습니다. 현재 자리 저장은 완료되지 않아 미저장 표시를 유지합니다." : UserDisplay.ServerReason(result.Status, result.Servers, result.Message) + " 현재 자리 설정 저장도 확인했습니다.", status.Text + Environment.NewLine + (queried ? "조회 결과 확인 시각" : "저장 결과 확인 시각") + ": " + UserDisplay.Technical(DateTimeOffset.UtcNow));
        }
        /// <summary>
        /// Recurses through containers and toggles only buttons, combos, checkboxes and list boxes;
        /// panels stay enabled so their children can be reached, and textboxes are left alone.
        /// </summary>
        static void SetSaveInputs(Control parent, bool enabled) { foreach (Control child in parent.Controls) { if (child is Button || child is ComboBox || child is CheckBox || child is ListBox) child.Enabled = enabled; else SetSaveInputs(child, enabled); } }
        /// <summary>
        /// Null shows a marquee for unknown progress; a value is clamped into 0–100, so 130 shows
        /// as 100 and -5 as 0.
        /// </summary>
        void ShowSavePercent(int? value)
        {
            saveProgress.Visible = true;
            saveProgress.Style = value.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (value.HasValue) saveProgress.Value = Math.Max(0, Math.Min(100, value.Value));
        }
        /// <summary>
        /// Starts the launcher with --console from its own folder; a missing launcher raises an
        /// error that Protect shows in the status area.
        /// </summary>
        void OpenServerConsole()
        {
            Protect(() => {
                string launcher = ServerSettings.Launcher(directory);
                if (!File.Exists(launcher)) throw new FileNotFoundException("서버 설정 관리는 ETCLauncher 설치가 필요합니다.");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher, "--console") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher) });
            });
        }
        /// <summary>
        /// After a confirmation, replaces cfg with the shared settings and resets every control
        /// from it. Setting the indexes fires the change handlers, which mark the draft dirty and
        /// rebuild the groups, so dirty is cleared only after all of them have run.
        /// </summary>
        void UseShared()
        {
            if (MessageBox.Show(this, "이 자리의 별도 옵션을 백업하고 서버 공용 설정을 사용할까요?\n이미지 원본은 삭제하지 않습니다.", "공용 설정 사용", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Protect(() => {
                cfg = Storage.UseSharedSettings(directory);
                theme.SelectedIndex = Array.IndexOf(new[] { "Custom", "Game", "Season" }, cfg.Theme); season.SelectedIndex = Array.IndexOf(new[] { "Spring", "Summer", "Autumn", "Winter" }, cfg.Season);
                mode.SelectedIndex = Array.IndexOf(new[] { "Random", "Sequential", "Fixed" }, cfg.Selection); position.SelectedIndex = Array.IndexOf(new[] { "Fill", "Fit", "Center", "Stretch" }, cfg.Position); primary.Checked = cfg.PrimaryOnly; season.Enabled = cfg.Theme == "Season"; dirty = false;
                RefreshGroups(null); status.Text = "현재 자리 별도 설정 해제 · 공용 설정 사용 · 바탕화면 변경은 지금 적용 또는 다음 실행";
            });
        }
        /// <summary>
        /// Changes only cfg.ImageRoot and marks the draft dirty; nothing is moved from the old
        /// folder, and the groups are rebuilt from the new root.
        /// </summary>
        void ChooseRoot()
        {
            using (var dialog = new FolderBrowserDialog { Description = "이미지를 복사해 보관할 저장 폴더를 선택하세요 (원본을 가져올 폴더가 아닙니다)." })
            {
                dialog.SelectedPath = Root;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    cfg.ImageRoot = dialog.SelectedPath;
                    dirty = true;
                    RefreshGroups(null);
                    status.Text = "이미지 저장 폴더 선택: " + Root + Environment.NewLine + "기존 폴더는 그대로 유지합니다. ‘이미지 추가’에서 가져올 원본을 선택한 후 현재 자리 저장을 누르세요.";
                }
            }
        }

        /// <summary>
        /// Creates the folder first so opening it through the shell cannot fail on a missing path.
        /// </summary>
        void OpenRoot() { Protect(() => { Directory.CreateDirectory(Root); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Root) { UseShellExecute = true }); }); }
        /// <summary>
        /// Builds the resolution groups from the six fixed keys, the valid subfolder names under
        /// the theme root, and every monitor's resolution; the case-insensitive set drops
        /// duplicates. Selection tries the preferred key, then the primary monitor, then 1920x1080,
        /// else the first item. Setting SelectedIndex fires RefreshFiles.
        /// </summary>
        void RefreshGroups(string preferred)
        {
            Protect(() => {
                // The savePaths check skips the grid update whenever the grid has not been
                // created.
                rootBox.Text = Root; hints.SetToolTip(rootBox, Root); if (savePaths != null) ((TextBox)savePaths.GetControlFromPosition(1,2)).Text=Root;
                string themeRoot = Storage.ThemeImagesRoot(cfg, directory);
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "1920x1080", "2560x1440", "3840x2160", "2560x1080", "3440x1440", "Default" };
                string current = null;
                if (Directory.Exists(themeRoot)) foreach (string already in Directory.GetDirectories(themeRoot)) { string name = Path.GetFileName(already); if (Images.ValidGroup(name)) keys.Add(name); }
                // The local monitors and primary shadow the label and checkbox fields inside this
                // block; with no monitor flagged primary the first one is used, and an empty list
                // leaves current null.
                try { using (var wallpaper = new WindowsWallpaper()) { var monitors = wallpaper.Monitors(); foreach (MonitorInfo m in monitors) keys.Add(m.Resolution); var primary = monitors.FirstOrDefault(m => m.Primary) ?? monitors.FirstOrDefault(); current = primary == null ? null : primary.Resolution; } }
                catch (Exception ex) { monitors.Text = "모니터 조회 실패 · 이미지 설정은 가능: " + ex.Message; }
                // Clearing the items resets SelectedIndex to -1, which the fallback below relies
                // on.
                group.Items.Clear(); foreach (string key in keys.OrderBy(GroupOrder).ThenBy(p => p, StringComparer.OrdinalIgnoreCase)) group.Items.Add(new ResolutionChoice(key, GroupLabel(key)));
                string cue = preferred ?? current ?? "1920x1080";
                for (int i = 0; i < group.Items.Count; i++) if (((ResolutionChoice)group.Items[i]).Key.Equals(cue, StringComparison.OrdinalIgnoreCase)) { group.SelectedIndex = i; break; }
                if (group.SelectedIndex < 0) group.SelectedIndex = 0;
            });
        }
        /// <summary>
        /// Known keys rank 0–5 in list order; any other key ranks 5, tying with Default, so for
        /// example 1280x1024 sorts before Default by name.
        /// </summary>
        static int GroupOrder(string key) { int known = Array.IndexOf(new[] { "1920x1080", "2560x1440", "3840x2160", "2560x1080", "3440x1440", "Default" }, key); return known < 0 ? 5 : known; }
        static string GroupLabel(string key)
        {
            switch (key)
            {
                case "1920x1080": return "FHD · 1920 × 1080 · 16:9";
                case "2560x1440": return "QHD · 2560 × 1440 · 16:9";
                case "3840x2160": return "UHD / 4K · 3840 × 2160 · 16:9";
                case "2560x1080": return "UW-FHD · 2560 × 1080 · 21:9";
                case "3440x1440": return "UW-QHD · 3440 × 1440 · 21:9";
                case "Default": return "기본 이미지 · 해상도 공통 대체";
                default: return key;
            }
        }
        /// <summary>
        /// Falls back to Default when nothing is selected, so path building never gets a null
        /// group.
        /// </summary>
        string SelectedGroup() { var choice = group.SelectedItem as ResolutionChoice; return choice == null ? "Default" : choice.Key; }
        /// <summary>
        /// Lists supported images in the selected group folder, hiding the excluded ones, and
        /// selects the first, which triggers Preview; an empty list clears the preview and shows a
        /// hint.
        /// </summary>
        void RefreshFiles()
        {
            Protect(() => {
                files.Items.Clear();
                string folder = Path.Combine(Storage.ThemeImagesRoot(cfg, directory), SelectedGroup());
                // Excluded entries may be relative to the settings directory. Both sides are made
                // full paths and compared without case, so the same file matches however it was
                // stored.
                var excluded = new HashSet<string>(cfg.ExcludedImages.Select(p => Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(directory, p))), StringComparer.OrdinalIgnoreCase);
                // Sorting happens before Take, so only the first 2000 names in alphabetical order
                // are shown.
                if (Directory.Exists(folder)) foreach (string file in Directory.EnumerateFiles(folder).Where(Images.Supported).Where(p => !excluded.Contains(Path.GetFullPath(p))).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(2000)) files.Items.Add(Path.GetFileName(file));
                if (files.Items.Count > 0) files.SelectedIndex = 0; else { ClearPreview(); info.Text = "등록된 이미지 없음 · 선택한 테마에 이미지를 추가하세요."; }
            });
        }
        /// <summary>
        /// Rebuilds the full path from the theme root, the group and the listed file name; it
        /// returns null when no file is selected.
        /// </summary>
        string SelectedPath() { return files.SelectedItem == null ? null : Path.Combine(Storage.ThemeImagesRoot(cfg, directory), SelectedGroup(), files.SelectedItem.ToString()); }
        /// <summary>
        /// The image is detached from the box before disposal, so the control never holds a
        /// disposed image.
        /// </summary>
        void ClearPreview() { Image old = preview.Image; preview.Image = null; if (old != null) old.Dispose(); }
        /// <summary>
        /// Loads the selected file into the preview. Copying it into a new Bitmap and disposing the
        /// source releases the file, which Image.FromFile keeps open until disposal. The file name
        /// is compared with the fixed image stored under this group's key to add the marker.
        /// </summary>
        void Preview()
        {
            ClearPreview(); string path = SelectedPath(); if (path == null) return;
            Protect(() => {
                Size size = Images.Validate(path, false); Image loaded;
                using (Image source = Image.FromFile(path)) loaded = new Bitmap(source);
                // TryGetValue leaves fixedName null when no fixed image is set, so the marker is
                // never added.
                preview.Image = loaded; string fixedName; cfg.FixedImages.TryGetValue(cfg.FixedKey(SelectedGroup()), out fixedName);
                info.Text = Path.GetFileName(path) + " · " + size.Width + " × " + size.Height + (Path.GetFileName(path) == fixedName ? " · 지정 이미지" : "");
            });
        }
        /// <summary>
        /// Copies each chosen file through ImageImport.Copy. A null target counts as skipped and a
        /// per-file exception is collected without stopping the rest. The folder of the last copied
        /// target becomes the group to select, and defaultTarget is passed when the Default group
        /// is selected.
        /// </summary>
        void Import()
        {
            using (var dialog = new OpenFileDialog { Title = "가져올 원본 이미지 선택 · 지정한 저장 폴더로 복사", Filter = "바탕화면 이미지|*.jpg;*.jpeg;*.png;*.bmp", Multiselect = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) Protect(() => {
                int copied = 0, skipped = 0; string lastGroup = null; var errors = new List<string>();
                bool defaultTarget = SelectedGroup() == "Default";
                foreach (string source in dialog.FileNames) { try { string target = ImageImport.Copy(cfg, directory, source, defaultTarget); if (target == null) skipped++; else { lastGroup = Path.GetFileName(Path.GetDirectoryName(target)); copied++; } } catch (Exception ex) { errors.Add(Path.GetFileName(source) + ": " + ex.Message); } }
                RefreshGroups(lastGroup); status.Text = "지정 폴더에 " + copied + "장 복사 · 이미 저장된 원본 " + skipped + "장 건너뜀 · 실패 " + errors.Count + "장 · 원본 유지" + Environment.NewLine + Root + Environment.NewLine + "서버에도 저장하려면 ‘매장 서버 저장’을 누르세요." + Environment.NewLine + string.Join(Environment.NewLine, errors);
            });
        }
        /// <summary>
        /// Runs the folder copy on the thread pool while the top-level controls are disabled. cfg
        /// is handed to that thread while the UI cannot change it, and the error list shown
        /// afterwards is capped at 20 lines.
        /// </summary>
        async void ImportFolder()
        {
            /* 선택한 테마 폴더는 결과 저장소이고, 여기서 고르는 폴더는 읽기 전용 원본입니다. */
            if (busy) return;
            using (var dialog = new FolderBrowserDialog { Description = "현재 선택한 테마에 가져올 원본 폴더를 선택하세요. 하위 폴더의 이미지도 실제 해상도별로 자동 분류합니다." })
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                try {
                    busy = true; /* 폴더 분류는 수백~수천 개 파일을 읽을 수 있으므로 UI 스레드에서 수행하지 않습니다. */
                    // The form's only direct child is the layout panel, so disabling it blocks the
                    // whole window.
                    foreach (Control c in Controls) c.Enabled = false;
                    status.Text = "원본 폴더의 이미지를 확인하고 해상도별로 복사하는 중…" + Environment.NewLine + dialog.SelectedPath;
                    string folder = dialog.SelectedPath;
                    var result = await System.Threading.Tasks.Task.Run(() => ImageImport.CopyFolder(cfg, directory, folder));
                    RefreshGroups(result.LastGroup);
                    status.Text = "현재 테마에 폴더 이미지 " + result.Imported + "장 자동 분류 · 이미 저장된 원본 " + result.Skipped + "장 건너뜀 · 실패 " + result.Errors.Count + "건 · 원본 유지" + Environment.NewLine + Root +
                        Environment.NewLine + "서버에도 저장하려면 ‘매장 서버 저장’을 누르세요." + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Take(20));
                } catch (Exception ex) { status.Text = ex.Message; }
                finally { busy = false; foreach (Control c in Controls) c.Enabled = true; }
            }
        }
        /// <summary>
        /// Adds the full paths of the selected files to ExcludedImages, skipping case-insensitive
        /// duplicates, then refreshes the list so they disappear. Files on disk are untouched; the
        /// exclusion is a draft until one of the saves runs.
        /// </summary>
        void RemoveSelected()
        {
            var selected = files.SelectedItems.Cast<object>().Select(x => Path.Combine(Storage.ThemeImagesRoot(cfg, directory), SelectedGroup(), x.ToString())).ToList();
            if (selected.Count == 0) return;
            if (MessageBox.Show(selected.Count + "개 이미지를 제외할까요? 로컬 원본은 보존하며, 매장 서버 저장하면 서버 이미지 목록에서도 제거됩니다.", "이미지 일괄 제외", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Protect(() => { foreach (string path in selected) if (!cfg.ExcludedImages.Contains(path, StringComparer.OrdinalIgnoreCase)) cfg.ExcludedImages.Add(path); ReadOptions(); dirty = true; RefreshFiles(); status.Text = selected.Count + "개 이미지 제외 초안 · 로컬 원본 보존" + Environment.NewLine + "[현재 자리 저장] 또는 [매장 서버 저장]을 눌러 확정하세요."; });
        }
        /// <summary>
        /// Clears an exclusion that matches this path, records the file name under the group's
        /// fixed key and selects Fixed mode, whose handler also marks the draft dirty; Preview then
        /// shows the marker.
        /// </summary>
        void SetFixed() { if (files.SelectedItem == null) return; cfg.ExcludedImages.RemoveAll(p => string.Equals(p, SelectedPath(), StringComparison.OrdinalIgnoreCase)); cfg.FixedImages[cfg.FixedKey(SelectedGroup())] = files.SelectedItem.ToString(); mode.SelectedIndex = 2; dirty = true; Preview(); status.Text = "선택한 테마·해상도의 지정 이미지로 선택했습니다 (제외 상태 해제). 설정 저장을 눌러주세요."; }

        /// <summary>
        /// Applies or diagnoses the wallpaper. The block reason is checked before the confirmation,
        /// and a dry run skips the confirmation. The work runs on a dedicated background STA
        /// thread, unlike thread-pool threads, which are MTA; it holds the Apply instance lock and
        /// reports back through a TaskCompletionSource, so the await resumes on the UI thread.
        /// </summary>
        async void Run(bool dry)
        {
            if (busy) return;
            try
            {
                ReadOptions();
                string block = Engine.BlockReason(File.Exists);
                if (block != null)
                {
                    status.Publish("거절", "제한 조건이 감지되어 바탕화면을 적용하지 않았습니다. 실행 조건을 확인하세요.", block);
                    return;
                }
                if (!dry && MessageBox.Show("현재 화면의 옵션으로 바탕화면을 한 번 변경할까요? 실행 옵션을 계속 사용할 경우 설정 저장도 눌러주세요.", "바탕화면 적용", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                busy = true;
                foreach (Control c in Controls) c.Enabled = false;
                var completion = new System.Threading.Tasks.TaskCompletionSource<RunResult>();
                var worker = new Thread(() => {
                    try
                    {
                        using (Program.InstanceLease lease = Program.TryLock("Apply"))
                        {
                            // A null lease means another apply holds the lock, so this run fails
                            // rather than waiting.
                            if (lease == null) throw new IOException("다른 바탕화면 적용 작업이 진행 중입니다.");
                            // The engine gets the local directory alongside the settings directory;
                            // a dry run changes no wallpaper.
                            using (var wallpaper = new WindowsWallpaper()) completion.SetResult(new Engine(null).Run(cfg, directory, Storage.LocalDirectory(directory), wallpaper, dry));
                        }
                    }
                    catch (Exception ex) { completion.SetException(ex); }
                }) { IsBackground = true };
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
                status.Publish(dry ? "장치확인" : "요청", dry ? "이미지와 모니터 해상도를 확인합니다. 바탕화면은 변경하지 않습니다." : "현재 PC의 바탕화면 적용을 요청했습니다. 결과는 아직 확인 중입니다.", "실행 요청 시각: " + UserDisplay.Technical(DateTimeOffset.UtcNow));
                var result = await completion.Task;
                // For a real run, Applied 2 and Kept 1 give the partial heading, Applied 2 and
                // Kept 0 give done, and Applied 0 gives the waiting heading; a dry run always
                // reports done.
                status.Publish(dry ? "완료" : result.Applied > 0 ? result.Kept > 0 ? "일부완료" : "완료" : "확인대기", dry ? "진단을 마쳤습니다. 실제 바탕화면 변경은 하지 않았습니다." : "바탕화면 적용 " + result.Applied + "대, 유지 " + result.Kept + "대. " + (result.Applied == 0 ? "적용을 확인하지 못했습니다. 이미지와 실행 조건을 확인하세요." : "유지된 화면은 적용 완료가 아닙니다."), result.ToString());
            }
            catch (Exception ex) { status.Publish("실패", UserDisplay.Error(ex, "바탕화면 적용"), ex.ToString()); }
            finally { busy = false; foreach (Control c in Controls) c.Enabled = true; }
        }
        /// <summary>
        /// Scripted self-check started 300 ms after Shown; the timer stops on its first tick so the
        /// check runs once. It writes sample images, then checks multi-select, the group selection,
        /// and a save followed by a reload. It captures screenshots at full size, at minimum size
        /// and for each tab, writes a PASS or FAIL report, and closes.
        /// </summary>
        void Smoke()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) => {
                timer.Stop();
                try {
                    string folder = Path.Combine(Root, "1920x1080"); Directory.CreateDirectory(folder);
                    // Four 1920×1080 PNGs with alternating background colours go into the
                    // 1920x1080 group under Root.
                    for (int i = 1; i <= 4; i++) using (var bitmap = new Bitmap(1920, 1080)) { using (var g = Graphics.FromImage(bitmap)) { g.Clear(i % 2 == 0 ? SettingsUi.Blue : SettingsUi.Navy); using (var v = new SolidBrush(SettingsUi.Cyan)) g.FillRectangle(v, 0, 880, 1920, 8); using (var f = new Font("맑은 고딕", 64, FontStyle.Bold)) g.DrawString("GUI SAMPLE " + i, f, Brushes.White, 120, 420); } bitmap.Save(Path.Combine(folder, "샘플-" + i + ".png")); }
                    RefreshGroups("1920x1080"); if (files.SelectionMode != SelectionMode.MultiExtended) throw new Exception("이미지 복수 선택 검증 실패");
                    if (SelectedGroup()!="1920x1080") throw new Exception("주 모니터 해상도 자동 선택 검증 실패: " + SelectedGroup());
                    // Choosing index 1 selects Sequential and marks the draft dirty; the settings
                    // are then reloaded from disk to confirm that Selection changed and Fallback
                    // did not.
                    string fallbackBefore = cfg.Fallback; mode.SelectedIndex = 1; Save(); if (Storage.LoadSettings(directory).Selection != "Sequential" || Storage.LoadSettings(directory).Fallback != fallbackBefore) throw new Exception("GUI 설정 저장 검증 실패");
                    // After the save, the banner must show the unchanged state, which proves that
                    // Save cleared dirty.
                    if (!context.Text.Contains("설정 출처:") || !context.Text.Contains("변경 없음") || context.Text.Contains("ETCLauncher 연결")) throw new Exception("GUI 상태 표시 검증 실패");
                    using (var bitmap = new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size));bitmap.Save(Path.Combine(smoke,"DeskTop-settings.png"));}
                    Size=MinimumSize;PerformLayout();
                    ShowSavePercent(42); status.Text = "GUI 검사: 전송 진행률 표시 샘플 (실제 서버 전송 없음)";
                    // The tab control is found as the only TabControl inside the layout panel, and
                    // DoEvents lets each tab paint before it is captured.
                    using (var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size));bitmap.Save(Path.Combine(smoke,"DeskTop-settings-minimum.png"));}var tabs=Controls[0].Controls.OfType<TabControl>().Single();for(int i=0;i<tabs.TabCount;i++){tabs.SelectedIndex=i;PerformLayout();Application.DoEvents();using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,Size));bitmap.Save(Path.Combine(smoke,"DeskTop-tab-"+i+"-minimum.png"));}}saveProgress.Visible = false; status.Text = "GUI 검사: 현재 자리 저장·재읽기 완료 · 실제 바탕화면 변경 없음";
                    SettingsUi.CaptureScaledTabs(this, smoke, "DeskTop");
                    Program.WriteReport(Path.Combine(smoke, "gui-result.txt"), "PASS · GUI 생성/설정 선택/저장/재읽기\n제목: " + Text + "\n모니터: " + monitors.Text + "\n실제 바탕화면 변경 없음");
                } catch (Exception ex) { Program.WriteReport(Path.Combine(smoke, "gui-result.txt"), "FAIL " + ex); } finally { dirty = false; timer.Dispose(); Close(); }
            };
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the server helper, the tooltip and the current preview bitmap along with
            // the form.
            if (disposing) { server.Dispose(); hints.Dispose(); ClearPreview(); }
            base.Dispose(disposing);
        }
    }
}
