/*
 * Embeds a LibVLC video view in a WinForms container at a given position and scale, plays an
 * http(s) URL or a resolved local file, and adds click-to-replay and system volume buttons. Public
 * calls go through Ui so the work runs on the host's UI thread. Open builds the view, the optional
 * panel, LibVLC, the MediaPlayer, the volume buttons and the crop, then starts playback; Close
 * tears these down and hands LibVLC disposal to a background task. Player callbacks set an ended
 * flag and, while the video is visible, show or hide a replay overlay, which is an owned window by
 * default or else a panel. Clicking the view or the overlay window reloads the stored URL from the
 * start. Open does nothing while a view exists, so Close must run first to reopen with a new
 * layout.
 */
using LibVLCSharp.WinForms;
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace windows_webview
{
    /// <summary>
    /// VideoView と LibVLC の管理、再生・停止、リプレイ用オーバーレイを担当するコントローラ。
    /// MainForm の責務を分離して、再利用と UI スレッド安全性を強化します。
    /// </summary>
    public class VideoPlayerController
    {
        // === Assets ===
        private const string ReplayOverlayFileName = "%APP%/guide/replay_1920x1080.png";
        /// <summary>
        /// Passed to the panel as its ImageOpacity; the overlay window receives only the image, not
        /// this value.
        /// </summary>
        private const float OverlayOpacity = 0.5f;                     // オーバーレイ透明度

        /// <summary>
        /// These volume button images are resolved and loaded again each time CreateVolumeControl
        /// rebuilds the buttons.
        /// </summary>
        private const string VUpFname = "%APP%/vup.png";
        private const string VDownFname = "%APP%/vdown.png";
        private const string VTextFname = "%APP%/vtext.png";

        // === Dependencies ===
        private readonly Control _host;                     // UI 更新用（Invoke）に使用（通常は MainForm）
        /// <summary>
        /// The player view, the optional panel and all three volume buttons are added to this
        /// control's Controls, and every Dispose method removes them from it again.
        /// </summary>
        private readonly Control _container;                // 実際に Controls を追加する親（MainForm のメイン SplitContainer）
        /// <summary>
        /// Used both for the asset paths above and for video paths that are not http(s).
        /// </summary>
        private readonly Func<string, string> _pathResolver; // モード2対応のパス解決

        // === Resources ===
        private Image _replayOverlayImage;                 // 再生終了時オーバーレイ用メモリ画像

        // === Runtime ===
        private VideoView _playerView;                     // VideoView はこのコントローラが所有
        private LibVLC _libVlc;                            // LibVLC はこのコントローラが所有
        private MediaPlayer _mediaPlayer;                  // MediaPlayer もこのコントローラが所有
        /// <summary>
        /// Read again by ReplayFromStart; stays null until SetUrlImpl accepts a non-empty URL.
        /// </summary>
        private string _currentVideoUrl;                     // 現在の動画URL（リプレイ用に保持）
        private Panel _loadingOverlay;                     // VideoView 上のオーバーレイパネル（ローディング状態を示す）
        /// <summary>
        /// Each handler is kept in a field so the same delegate instance can later be removed with
        /// -=; a new lambda would not match.
        /// </summary>
        private EventHandler _playerViewSizeChangedHandler;      // VideoView のサイズ変更イベントハンドラ（保持して解除用）
        private MouseEventHandler _playerViewMouseDownHandler; // 動画クリック
        private MouseEventHandler _loadingOverlayMouseDownHandler; // オーバーレイクリック
        private EventHandler _overlayFormClickedHandler;      // オーバーレイフォームのクリックイベントハンドラ（保持して解除用）
        private EventHandler<LogEventArgs> _vlcLogHandler;  // LibVLC のログイベントハンドラ（保持して解除用）
        private EventHandler<EventArgs> _mpEndReachedHandler;   // EndReached
        private EventHandler<EventArgs> _mpPlayingHandler;      // Playing
        private EventHandler<EventArgs> _mpEncounteredErrorHandler; // EncounteredError

        // === Settings ===
        private bool _enableOverlayPanel = false;           // オーバーレイパネルを表示するか
        /// <summary>
        /// With these defaults the owned overlay window is used and ShowOverlay returns early,
        /// because no panel is ever created.
        /// </summary>
        private bool _enableOverlayWindow = true;           // オーバーレイウィンドウを表示するか

        // === Overlay window ===
        private OverlayForm _overlayForm;                 // 透明オーバーレイウィンドウ

        // === State ===
        private bool _currentVideoEnded = false;            // 現在の動画が終了しているかのフラグ
        /// <summary>
        /// Checked by the player callbacks so that no overlay appears over a hidden view.
        /// </summary>
        private bool _currentVideoVisibility = true;           // 現在の動画の可視性を保持
        /// <summary>
        /// Rebuilt by CreateVolumeControl and disposed, images included, by DisposeControl.
        /// </summary>
        private Button _volUp;
        private Button _volDown;
        private Button _volText;

        /// <summary>
        /// 既定の音量（未設定時は -1）。
        /// </summary>
        public int DefaultVolume { get; set; } = -1;

        /// <summary>
        /// Only stores the dependencies and throws ArgumentNullException for any null; no native or
        /// UI resource is created until Open.
        /// </summary>
        public VideoPlayerController(Control host, Control container, Func<string, string> pathResolver)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _container = container ?? throw new ArgumentNullException(nameof(container));
            _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        }

        /// <summary>
        /// VideoView を生成し、指定レイアウトで埋め込みます。
        /// すでに生成済みの場合は何もしません。
        /// </summary>
        public void Open(int x, int y, int w, int h, float scale, string url)
        {
            // When called off the UI thread, this is queued with BeginInvoke and returns before
            // the view exists.
            Ui(() => OpenImpl(x, y, w, h, scale, url));
        }

        /// <summary>
        /// 再生中の URL を差し替えます。
        /// </summary>
        public void SetUrl(string url)
        {
            Ui(() => SetUrlImpl(url));
        }

        /// <summary>
        /// 再生停止・VideoView 撤去・リソース解放。
        /// </summary>
        public void Close()
        {
            // Also queued when called off the UI thread, so a Close followed at once by an Open
            // runs in that same order on the UI thread.
            Ui(CloseImpl);
        }

        /// <summary>
        /// VideoView の表示・非表示を切り替えます（破棄はしない）。
        /// </summary>
        public void SetVisibility(bool visible)
        {
            Ui(() => SetVisibilityImpl(visible));
        }

        /// <summary>
        /// Does nothing until a player view exists, so the window is never created before Open.
        /// </summary>
        private void ShowOverlayWindow(bool show)
        {
            if (!_enableOverlayWindow) return;
            if (_playerView == null) return;

            if (show)
            {
                // lazy create
                if (_overlayForm == null)
                {
                    // If the image is missing, the window is still created, with a null image.
                    EnsureOverlayImageLoaded();
                    _overlayForm = new OverlayForm(_replayOverlayImage);
                    // Owning the window to the host form keeps it above that form.
                    _overlayForm.Owner = _host.FindForm();
                    // Stored so DisposeOverlayForm can remove this exact delegate.
                    _overlayFormClickedHandler = (s, e) => ReplayFromStart();
                    _overlayForm.Clicked += _overlayFormClickedHandler;
                }

                // 位置とサイズを合わせる（スクリーン座標で）
                var screenRect = _playerView.RectangleToScreen(_playerView.ClientRectangle);
                // Bounds are copied only when shown; if the view later moves or resizes, the
                // window keeps its old rectangle until the next show.
                _overlayForm.Bounds = screenRect;

                if (!_overlayForm.Visible) _overlayForm.Visible = true;
                _overlayForm.BringToFront();
            }
            else
            {
                if (_overlayForm != null) _overlayForm.Hide();
            }
        }

        
        /// <summary>
        /// 設定された音量を適用します。
        /// </summary>
        /// <param name="volume">0-100の範囲の音量</param>
        public void SetVolume(int volume)
        {
            // Goes through MasterVolume rather than the MediaPlayer, so LibVLC's own volume is
            // never changed here, and no range check is made at this point.
            MasterVolume.SetMasterVolume(volume);
        }

        /// <summary>
        /// CoreAudioから現在の音量を取得します。
        /// </summary>
        public int GetVolume()
        {
            IAudioEndpointVolume volume = MasterVolume.GetMasterVolumeObject();
            if (volume == null)
            {
                // Fallback when no endpoint object is returned: DefaultVolume if one has been set,
                // else 50.
                return DefaultVolume >= 0 ? DefaultVolume : 50;
            }

            volume.GetMasterVolumeLevelScalar(out float currentVolume);
            // The scalar is multiplied by 100 and truncated, so 0.499 gives 49.
            return (int)(currentVolume * 100f);
        }

        /// <summary>
        /// 既定の音量に戻します（未設定なら現在の音量を既定値とします）。
        /// </summary>
        public void RestoreDefaultVolume()
        {
            // The first call with no default captures the current level, making this call a no-op
            // in effect; later calls restore that level.
            if (DefaultVolume < 0) { DefaultVolume = GetVolume(); }
            SetVolume(DefaultVolume);
        }

        /// <summary>
        /// 任意のUI操作をUIスレッドで実行。
        /// </summary>
        private void Ui(Action action)
        {
            // On a disposed host, the action is dropped silently with no error.
            if (_host.IsDisposed) return;
            if (_host.InvokeRequired) _host.BeginInvoke(action);
            else action();
        }
        private void OpenImpl(int x, int y, int w, int h, float scale, string url)
        {
            // A second Open while a view is alive is ignored, even if its layout or URL differs.
            if (_playerView != null) return; // すでに初期化済みなら何もしない

            // 多重 Open 防止
            CloseImpl();

            // The image is loaded first because both the panel and the overlay window are given
            // this same Image.
            EnsureOverlayImageLoaded();

            // Only the size is scaled, not the position: w=1920 at scale 0.5 gives 960, while
            // scale 0 is raised to 1 by Math.Max.
            var scaledW = Math.Max(1, (int)(w * scale));
            var scaledH = Math.Max(1, (int)(h * scale));

            _playerView = new NoFocusVideoView
            {
                BackColor = Color.Black,
                Left = x,
                Top = y,
                Width = scaledW,
                Height = scaledH,
                // IMPORTANT: Disable tab stop & ignore focus
                TabStop = false,
                Enabled = true,      // 入力イベントも受けたい場合は true, 受けたくない場合は false
                Visible = true
            };
            // Clears the form's active control whenever the view gains focus, so keyboard focus
            // does not stay on the video.
            _playerView.GotFocus += (s, e) => _host.FindForm().ActiveControl = null; // 動画部分がクリックされたら、いったんフォーカスを外す

            // Replay on click
            _playerViewMouseDownHandler = (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReplayFromStart();
                }
            };
            // Only the left button replays; other buttons are ignored.
            _playerView.MouseDown += _playerViewMouseDownHandler;

            _container.Controls.Add(_playerView);
            // The view goes above its siblings; the volume buttons made later are brought in front
            // of it.
            _playerView.BringToFront();

            // Create overlay panel only when enabled
            if (_enableOverlayPanel)
            {
                _loadingOverlay = CreateLoadingOverlay();
                _loadingOverlay.Dock = DockStyle.None;
                _container.Controls.Add(_loadingOverlay);
                // The panel copies the view's bounds once; the SizeChanged handler below reapplies
                // the crop only and does not move the panel.
                _loadingOverlay.Bounds = _playerView.Bounds;
            }

            // Runs before LibVLC exists; the window stays hidden or is not created.
            ShowOverlayWindow(false);

            _libVlc = new LibVLC(enableDebugLogs: true);
            _vlcLogHandler = (_, e) => Debug.WriteLine($"VLC[{e.Level}] {e.Message}");
            // The handler is kept so DisposeMediaPlayerAsync can remove it before LibVLC is
            // disposed.
            _libVlc.Log += _vlcLogHandler;

            _mediaPlayer = new MediaPlayer(_libVlc);
            // Hooked before any media is set, so the first Playing or EndReached is not missed.
            HookPlayerEvents(_mediaPlayer);
            // The view is attached before SetUrlImpl calls Play, so output goes into this view.
            _playerView.MediaPlayer = _mediaPlayer;

            CreateVolumeControl();

            // Applied once now and again on every resize through the handler below.
            ApplyCropToView();

            _playerViewSizeChangedHandler = (s, e) => ApplyCropToView();
            _playerView.SizeChanged += _playerViewSizeChangedHandler;

            // Starts playback last, after every field SetUrlImpl checks has been set.
            SetUrlImpl(url);
        }

        /// <summary>
        /// UI要素を作成する。すでに存在していたら適切に削除して作成する。
        /// </summary>
        private void CreateVolumeControl()
        {
            DisposeControl(ref _volText);
            // Buttons are 70 pixels high and placed relative to half the view's Bottom: with
            // Bottom 1080 the text button sits at 470, up at 540 and down at 610, a stack with no
            // gaps.
            _volText = new Button
            {
                Image = System.Drawing.Image.FromFile(_pathResolver(VTextFname)),
                BackColor = Color.Transparent,
                Width = 70,
                Height = 70,
                Left = 40,
                Top = _playerView.Bottom / 2 - 70
            };
            _container.Controls.Add(_volText);
            _volText.BringToFront();

            DisposeControl(ref _volDown);
            _volDown = new Button
            {
                Image = System.Drawing.Image.FromFile(_pathResolver(VDownFname)),
                BackColor = Color.Transparent,
                Width = 70,
                Height = 70,
                Left = 40,
                Top = _playerView.Bottom / 2 + 70
            };
            // Each click steps the system volume by 20, clamped by AdjustVolume.
            _volDown.Click += (s, e) => AdjustVolume(-20);
            _container.Controls.Add(_volDown);
            _volDown.BringToFront();

            DisposeControl(ref _volUp);
            _volUp = new Button
            {
                Image = System.Drawing.Image.FromFile(_pathResolver(VUpFname)),
                BackColor = Color.Transparent,
                Width = 70,
                Height = 70,
                Left = 40,
                Top = _playerView.Bottom / 2
            };
            _volUp.Click += (s, e) => AdjustVolume(20);
            _container.Controls.Add(_volUp);
            _volUp.BringToFront();
        }
        private void DisposeControl(ref Button control)
        {
            if (control != null)
            {
                try
                {
                    _container?.Controls.Remove(control);
                    control.Image?.Dispose(); // Image.FromFile の画像はボタンと一緒には解放されない
                    control.Dispose();
                }
                catch { }
            }
            // Set to null even if removal or disposal threw, so a later call never touches a
            // disposed button.
            control = null;
        }

        /// <summary>
        /// ボタンが押されたときの音量調整ロジック。
        /// </summary>
        private void AdjustVolume(int delta)
        {
            int newVol = GetVolume() + delta;
            // Clamped to 0–100, so 90 + 20 = 110 becomes 100, and 10 - 20 becomes 0.
            newVol = Math.Max(0, Math.Min(100, newVol));
            SetVolume(newVol);
        }

        /// <summary>
        /// VLC メディアを設定して再生開始（URL/HTTPは直接、相対パスは PathResolver でローカル絶対パス化）。
        /// </summary>
        private void SetUrlImpl(string url)
        {
            // Returns quietly before Open has finished, after Close, or for an empty URL, so a
            // replay with no stored URL does nothing.
            if (_playerView == null || string.IsNullOrEmpty(url) || _mediaPlayer == null || _libVlc == null) return;

            _currentVideoUrl = url;
            // A new load hides the replay window; the Playing callback hides it again once
            // playback starts.
            ShowOverlayWindow(false);

            var media = CreateMedia(_libVlc, url);
            // The getter returns a new reference to the current Media, which is released here. The
            // first call has none, hence the null check.
            _mediaPlayer.Media?.Dispose(); // 直前のメディア参照を解放
            _mediaPlayer.Media = media;
            media.Dispose(); // プレイヤーは自分の参照を持つので、作った参照は解放する

            // Replay always reloads the media and calls Play again, rather than seeking within the
            // current media.
            var played = _mediaPlayer.Play();
            Debug.WriteLine($"Play() returned: {played}");
        }

        /// <summary>
        /// 再生を停止し、VideoView を撤去して VLC を解放（UIプロパティは UI スレッドで操作）。
        /// </summary>
        private void CloseImpl()
        {
            // Local copies keep the native objects reachable for the background disposal after the
            // fields are cleared.
            var mpLocal = _mediaPlayer;
            var vlcLocal = _libVlc;

            // UI pieces are removed on this thread first; only the LibVLC objects are freed
            // elsewhere.
            DisposeVolumeControls();

            // 即座に null 化して再入防止
            _mediaPlayer = null;
            _libVlc = null;

            DisposeOverlayForm();
            DisposeLoadingOverlay();
            DisposePlayerView();
            // The image goes last among the UI steps, after the window and panel that draw it have
            // been disposed.
            DisposeReplayOverlayImage();

            // The view was already detached from the player in DisposePlayerView before this
            // starts.
            DisposeMediaPlayerAsync(mpLocal, vlcLocal);
        }
        private void DisposeReplayOverlayImage()
        {
            if (_replayOverlayImage == null) return;
            try { _replayOverlayImage.Dispose(); }
            catch { }
            _replayOverlayImage = null;
        }
        // 音量コントロールの解放
        private void DisposeVolumeControls()
        {
            DisposeControl(ref _volText);
            DisposeControl(ref _volUp);
            DisposeControl(ref _volDown);
        }
        private void DisposeOverlayForm()
        {
            // The visibility and ended flags go back to their initial values whenever the player
            // closes, even when no overlay window was made.
            _currentVideoVisibility = true;
            _currentVideoEnded = false;
            if (_overlayForm == null) return;
            try
            {
                _overlayForm.Clicked -= _overlayFormClickedHandler;
                _overlayFormClickedHandler = null;
            }
            catch { }
            
            // Close runs first, then Dispose; the field is cleared even if either throws.
            try { _overlayForm.Close(); _overlayForm.Dispose(); } catch { }
            _overlayForm = null;
        }
        private void DisposeLoadingOverlay()
        {
            if (_loadingOverlay == null) return;
            try
            {
                _loadingOverlay.MouseDown -= _loadingOverlayMouseDownHandler;
                _loadingOverlayMouseDownHandler = null;
            }
            catch { }
            try
            {
                _container?.Controls.Remove(_loadingOverlay);
                _loadingOverlay.Dispose();
            }
            catch { }
            // Cleared even if removal failed, so the next Open creates a new panel.
            _loadingOverlay = null;
        }
        private void DisposePlayerView()
        {
            if (_playerView == null) return;
            try
            {
                _playerView.SizeChanged -= _playerViewSizeChangedHandler;
                _playerViewSizeChangedHandler = null;
                _playerView.MouseDown -= _playerViewMouseDownHandler;
                _playerViewMouseDownHandler = null;
                // Detached from the MediaPlayer before disposal, so the view no longer refers to a
                // player that the background task stops and disposes.
                _playerView.MediaPlayer = null;
                _container?.Controls.Remove(_playerView);
                _playerView.Dispose();
            }
            catch { }
            _playerView = null;
        }
        /// <summary>
        /// LibVLC 関連のリソース解放処理（バックグラウンドで実行）。
        /// </summary>
        private void DisposeMediaPlayerAsync(MediaPlayer mp, LibVLC vlc)
        {
            // ハンドラの解除は呼び出し元の UI スレッドで済ませる（すぐ次に開いたプレイヤーのハンドラに触れない）
            if (mp != null) { try { UnhookPlayerEvents(mp); } catch { } }
            // Both removals happen before the task starts, while the handler fields still belong
            // to this player.
            if (vlc != null) { try { vlc.Log -= _vlcLogHandler; _vlcLogHandler = null; } catch { } }
            // Stop and Dispose run on a pool thread, so the UI thread does not wait on them; each
            // step has its own catch, so one failure still lets the rest run.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (mp != null)
                    {
                        try { mp.Stop(); } catch { }
                        try { mp.Media?.Dispose(); } catch { }
                        try { mp.Dispose(); } catch { }
                    }

                    if (vlc != null)
                    {
                        try { vlc.Dispose(); } catch { }
                    }
                }
                catch
                {
                    // 解放失敗は握りつぶす（アプリ終了時など）
                }
            });
        }

        /// <summary>
        /// フォーム上での表示/非表示を切り替え（破棄はしない）。
        /// </summary>
        private void SetVisibilityImpl(bool visible)
        {
            _currentVideoVisibility = visible;

            // Both replay overlays are hidden whenever visibility changes. Showing a video that
            // has ended, even while hidden, shows its replay overlay again.
            if (_loadingOverlay != null) { _loadingOverlay.Visible = false; }
            ShowOverlayWindow(false);
            if (_playerView == null) return;

            if (!visible)
            {
                _playerView.Visible = false;
                // Hiding pauses playback, but showing again below does not resume it.
                _mediaPlayer?.SetPause(true);
            }
            else
            {
                _playerView.Visible = true;
                _playerView.BringToFront();
                if (_currentVideoEnded) { if (_enableOverlayWindow) ShowOverlayWindow(true); else ShowOverlay(true); }
            }
        }

        /// <summary>
        /// CropGeometry を使って中央クロップを実現する。
        /// </summary>
        private void ApplyCropToView()
        {
            // Before Open or after Close there is nothing to crop, so it returns.
            if (_mediaPlayer == null || _playerView == null) return;

            // Sizes are held at 1 or more, so a zero-sized view still gives a valid ratio.
            var w = Math.Max(1, _playerView.Width);
            var h = Math.Max(1, _playerView.Height);

            // 中央クロップを指定
            _mediaPlayer.CropGeometry = $"{w}:{h}";

            // The crop string is the view's width and height, e.g. 960:540, so the picture is
            // cropped to the view's own proportions instead of being letterboxed.
            _mediaPlayer.AspectRatio = null;  // CropGeometry を使用するため AspectRatio は不要
            _mediaPlayer.Scale = 0.0f;        // Scale を無効化してクロップのみを使用
        }

        private Panel CreateLoadingOverlay()
        {
            // The panel starts hidden and gets the same Image as the window, which may be null.
            return new ImageOverlayPanel(_replayOverlayImage)
            {
                Dock = DockStyle.None,
                Visible = false,
                Cursor = Cursors.Hand,  // ホバー中のカーソル形状を固定化(ちらつき防止)
                ImageOpacity = OverlayOpacity
            };
        }

        private void ShowOverlay(bool show)
        {
            // Returns early when the panel is disabled or was never created, so with default
            // settings it has no effect.
            if (!_enableOverlayPanel || _loadingOverlay == null) return;
            _loadingOverlay.Visible = show;
        }

        private void ReplayFromStart()
        {
            Debug.WriteLine("ReplayFromStart called");
            if (_mediaPlayer == null) return;
            // Reuses the last accepted URL; SetUrlImpl ignores it if no URL was ever set.
            SetUrlImpl(_currentVideoUrl);
        }

        private void HookPlayerEvents(MediaPlayer mp)
        {
            // These run on the player's event thread: the flag is set there, and the UI change is
            // queued through Ui.
            _mpEndReachedHandler = (s, e) =>
            {
                _currentVideoEnded = true;
                if (!_currentVideoVisibility) return;
                Ui(() => { if (_enableOverlayWindow) ShowOverlayWindow(true); else ShowOverlay(true); });
            };
            _mpPlayingHandler = (s, e) =>
            {
                _currentVideoEnded = false;
                if (!_currentVideoVisibility) return;
                Ui(() => { if (_enableOverlayWindow) ShowOverlayWindow(false); else ShowOverlay(false); });
            };
            // A playback error is handled like the end of the video, so the replay overlay offers
            // a retry.
            _mpEncounteredErrorHandler = (s, e) =>
            {
                _currentVideoEnded = true;
                if (!_currentVideoVisibility) return;
                Ui(() => { if (_enableOverlayWindow) ShowOverlayWindow(true); else ShowOverlay(true); });
            };

            mp.EndReached += _mpEndReachedHandler;
            mp.Playing += _mpPlayingHandler;
            mp.EncounteredError += _mpEncounteredErrorHandler;
        }

        private void UnhookPlayerEvents(MediaPlayer mp)
        {
            try
            {
                try
                {
                    // Each handler is removed only when its field is set, so a second unhook does
                    // nothing.
                    if (_mpEndReachedHandler != null) mp.EndReached -= _mpEndReachedHandler;
                    if (_mpPlayingHandler != null) mp.Playing -= _mpPlayingHandler;
                    if (_mpEncounteredErrorHandler != null) mp.EncounteredError -= _mpEncounteredErrorHandler;
                }
                catch { /* ignore */ }
            }
            finally
            {
                // The fields are cleared in finally, so they are null even if a removal threw.
                _mpEndReachedHandler = null;
                _mpPlayingHandler = null;
                _mpEncounteredErrorHandler = null;
            }
        }
        private Media CreateMedia(LibVLC libVlc, string url)
        {
            // 1) null / 空 チェック
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("URL が null または空です。", nameof(url));
            }

            // 2) http/https → URL メディア
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return new Media(libVlc, url, FromType.FromLocation);
            }

            // 3) 相対パス用のパス解決（既存ロジック）
            var resolved = _pathResolver(url);
            if (string.IsNullOrWhiteSpace(resolved))
            {
                throw new InvalidOperationException("パスを解決できませんでした: " + url);
            }

            // 4) パスが絶対パスじゃなければ、Base Directory を補う
            if (!Path.IsPathRooted(resolved))
            {
                // A relative result is joined to the app base directory, e.g. videos/a.mp4 becomes
                // BaseDirectory plus videos/a.mp4.
                resolved = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, resolved);
            }

            Debug.WriteLine("Local path: " + resolved);
            // Existence is only logged; the Media is created even for a missing file, and the
            // failure shows up later through the player.
            Debug.WriteLine($"Exists: {File.Exists(resolved)}");

            // 5) ローカルファイルとして Media 作成
            return new Media(libVlc, resolved, FromType.FromPath);
        }

        private void EnsureOverlayImageLoaded()
        {
            // Loaded once and kept until DisposeReplayOverlayImage; a failed lookup leaves the
            // field null, so the next call tries again.
            if (_replayOverlayImage != null) return;
            var resolved = _pathResolver(ReplayOverlayFileName);
            if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
            {
                // A missing image is only logged; callers go on with a null image.
                Debug.WriteLine("Replay overlay image not found: " + resolved);
            }
            // Load image as-is
            else _replayOverlayImage = Image.FromFile(resolved);
        }
    }
}
