/*
 * Hosts a Quill rich-text description editor in a WebView2 control and wires the eBay account,
 * revise and import actions of the main window. InitializeDescEditorAsync writes the editor page
 * next to the Quill assets, navigates to it, and handles three kinds of string message from the
 * page: "ready", "changed" and "titleText:". HTML goes into the page through
 * SetDescEditorHtmlAsync, which holds it in _pendingDescHtml until "ready" arrives. HTML comes
 * back out through GetDescEditorHtmlAsync, which unwraps the JSON string that ExecuteScriptAsync
 * returns. The fields _descEditorReady, _editorLoading, _hasEditorChanges and _currentlyEditing
 * tie editor state to the selected listing. The click handlers use _currentAccountContext to
 * revise listings, add or disconnect accounts, and start bulk or description-only imports.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Calrator.Data;
using Calrator.Helpers;
using Calrator.Models;
using Calrator.Services;
using ZenriDex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenriDex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a text preview of import errors: one indented line per error, sorted by key, and
        /// at most maxLines of them. For example, 12 errors with maxLines 5 give five "Row" lines
        /// and then "… and 7 more.".
        /// </summary>
        private static string BuildErrorPreview(CsvImportResult result, int maxLines)
        {
            var sb = new StringBuilder();
            var count = 0;
            // The errors are sorted by key so the rows print in ascending order whatever order the
            // collection holds them in.
            foreach (var kv in result.Errors.OrderBy(x => x.Key))
            {
                if (count >= maxLines)
                {
                    // The remaining count comes from result.ErrorCount rather than from the errors
                    // collection. This line is reached only when an entry exists beyond the first
                    // maxLines entries. With maxLines 0 and at least one error, the preview is
                    // only this summary line.
                    sb.AppendLine($"  … and {result.ErrorCount - count} more.");
                    break;
                }
                sb.AppendLine($"  Row {kv.Key}: {kv.Value}");
                count++;
            }
            // TrimEnd drops the newline left by the last AppendLine. An empty error set gives "".
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The page loads quill.snow.css and quill.min.js by relative path, so it must sit in the
        /// same folder as those files. Its script posts 'ready' once Quill is built and 'changed'
        /// on each text-change. It also defines setHtml and getHtml, which the C# side calls.
        /// Ctrl+Backspace, Ctrl+Left and Ctrl+Right are rebound to treat only spaces as word
        /// breaks. In 'editor' mode, dictated final text is inserted at the caret, with a space
        /// added before it if the previous character is not a space or newline. 'title' mode runs
        /// non-continuously and posts 'titleText:' followed by the text. onend always resets the
        /// mode to 'editor'.
        /// </summary>
        private static string BuildQuillEditorHtml() => """
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'/>
<link href='quill.snow.css' rel='stylesheet'/>
<style>
  * { margin:0; padding:0; box-sizing:border-box; }
  html, body { font-family:'Segoe UI',sans-serif; font-size:13px; background:#fff; height:100%; width:100%; overflow:hidden; display:flex; flex-direction:column; cursor:default !important; }

  /* Keep cursor behavior explicit inside the WebView2-hosted editor. */
  #editor, .ql-container, .ql-editor { cursor:text !important; }
  #toolbar, .ql-toolbar { cursor:default !important; }
  #toolbar button, #toolbar select, .ql-picker, .ql-picker-label, .ql-picker-item { cursor:pointer !important; }

  #toolbar {
    background:#F8F8FA;
    border-bottom:1px solid #D8D8E0;
    padding:4px 6px;
    display:flex;
    flex-wrap:wrap;
    align-items:center;
    gap:2px;
    position:relative;
    z-index:100;
    flex-shrink:0;
  }

  #editor {
    flex:1;
    font-size:13px;
    border:none;
    overflow-y:auto;
    min-height:0;
  }

  .ql-container { border:none !important; height:100% !important; }
  .ql-toolbar   { border:none !important; }
  .ql-snow .ql-picker  { color:#303040; }
  .ql-snow .ql-stroke  { stroke:#303040; }
  .ql-snow .ql-fill    { fill:#303040; }

  .ql-snow .ql-picker-options {
    background:#fff;
    border:1px solid #D8D8E0;
    border-radius:4px;
    z-index:9999 !important;
    position:absolute !important;
  }

  #btnVoice {
    width:32px;
    height:26px;
    padding:0;
    border:1px solid #C8D8F0;
    border-radius:6px;
    background:linear-gradient(to bottom,#FFFFFF,#F0F5FF);
    cursor:pointer;
    display:inline-flex;
    align-items:center;
    justify-content:center;
    margin-left:6px;
    transition:all 0.2s ease;
  }
  #btnVoice:hover {
    background:linear-gradient(to bottom,#EBF4FF,#DBEAFE);
    border-color:#93C5FD;
  }
  #btnVoice.listening {
    background:linear-gradient(to bottom,#EF4444,#DC2626);
    border-color:#B91C1C;
    animation:pulse 1.5s infinite;
  }
  #micIcon {
    width:16px;
    height:16px;
    fill:#1E3A5F;
    transition: fill 0.2s ease;
  }
  #btnVoice.listening #micIcon {
    fill:#FFFFFF;
  }
  @keyframes pulse {
    0%,100% { opacity:1; box-shadow: 0 0 0 0 rgba(220, 38, 38, 0.4); }
    50%     { opacity:0.9; box-shadow: 0 0 0 6px rgba(220, 38, 38, 0); }
  }
  #voiceStatus {
    font-size:11px;
    color:#64748B;
    font-style:italic;
    margin-left:4px;
    white-space:nowrap;
  }
</style>
</head>
<body>

<div id='toolbar'>
  <span class='ql-formats'>
    <select class='ql-size'>
      <option value='small'>Small</option>
      <option selected>Normal</option>
      <option value='large'>Large</option>
      <option value='huge'>Huge</option>
    </select>
  </span>
  <span class='ql-formats'>
    <button class='ql-bold'></button>
    <button class='ql-italic'></button>
    <button class='ql-underline'></button>
  </span>
  <span class='ql-formats'>
    <select class='ql-color'></select>
  </span>
  <span class='ql-formats'>
    <button class='ql-list' value='ordered'></button>
    <button class='ql-list' value='bullet'></button>
  </span>
  <span class='ql-formats'>
    <button class='ql-align' value=''></button>
    <button class='ql-align' value='center'></button>
    <button class='ql-align' value='right'></button>
  </span>
  <span class='ql-formats'>
    <button class='ql-undo' title='Undo'>&#8617;</button>
    <button class='ql-redo' title='Redo'>&#8618;</button>
  </span>
  <button id='btnVoice' onclick='toggleVoice()' title='Start/Stop Listening'>
    <svg id='micIcon' viewBox='0 0 24 24'>
      <path d='M12 14c1.66 0 3-1.34 3-3V5c0-1.66-1.34-3-3-3S9 3.34 9 5v6c0 1.66 1.34 3 3 3zm-1-9c0-.55.45-1 1-1s1 .45 1 1v6c0 .55-.45 1-1 1s-1-.45-1-1V5z'/>
      <path d='M17 11c0 2.76-2.24 5-5 5s-5-2.24-5-5H5c0 3.53 2.61 6.43 6 6.92V21h2v-3.08c3.39-.49 6-3.39 6-6.92h-2z'/>
    </svg>
  </button>
  <span id='voiceStatus'></span>
</div>

<div id='editor'></div>

<script src='quill.min.js'></script>
<script>

  var bindings = {
    'ctrlBackspace': {
      key: 'Backspace',
      ctrlKey: true,
      handler: function(range) {
        if (range.index === 0) return true;
        var text = quill.getText(0, range.index);
        var i = range.index - 1;
        while (i > 0 && text[i] === ' ') i--;
        while (i > 0 && text[i - 1] !== ' ') i--;
        var deleteLen = range.index - i;
        if (deleteLen > 0) quill.deleteText(i, deleteLen, 'user');
        return false;
      }
    },
    'ctrlLeft': {
      key: 37,
      ctrlKey: true,
      handler: function(range) {
        var text = quill.getText(0, range.index);
        var i = range.index - 1;
        while (i > 0 && text[i] === ' ') i--;
        while (i > 0 && text[i - 1] !== ' ') i--;
        quill.setSelection(i, 0, 'user');
        return false;
      }
    },
    'ctrlRight': {
      key: 39,
      ctrlKey: true,
      handler: function(range) {
        var text = quill.getText(range.index);
        var i = 0;
        var len = text.length;
        while (i < len && text[i] === ' ') i++;
        while (i < len && text[i] !== ' ') i++;
        quill.setSelection(range.index + i, 0, 'user');
        return false;
      }
    }
  };

  var quill = new Quill('#editor', {
    theme: 'snow',
    modules: {
      toolbar: {
        container: '#toolbar',
        handlers: {
          'undo': function() { quill.history.undo(); },
          'redo': function() { quill.history.redo(); }
        }
      },
      history: { delay:500, maxStack:100, userOnly:true },
      keyboard: { bindings: bindings }
    }
  });

  quill.on('text-change', function() {
    window.chrome.webview.postMessage('changed');
  });

  function setHtml(html) {
    if (!html || html.trim() === '') { quill.setText(''); return; }
    quill.clipboard.dangerouslyPasteHTML(html);
  }

  function getHtml() {
    var html = quill.root.innerHTML;
    return (html === '<p><br></p>' || html === '<p></p>') ? '' : html;
  }

  window.chrome.webview.postMessage('ready');

  var recognition = null;
  var isListening  = false;
  var mode = 'editor';

  function initSpeech() {
    var SR = window.SpeechRecognition || window.webkitSpeechRecognition;
    if (!SR) {
      document.getElementById('voiceStatus').textContent = 'Voice not supported.';
      document.getElementById('btnVoice').disabled = true;
      return false;
    }
    recognition = new SR();
    recognition.interimResults = true;
    recognition.lang           = 'en-US';

    recognition.onstart = function() {
      isListening = true;
      document.getElementById('btnVoice').classList.add('listening');
      document.getElementById('voiceStatus').textContent =
        mode === 'title' ? 'Listening to Title...' : 'Listening...';
    };

    recognition.onresult = function(event) {
      var interim = '';
      var final   = '';
      for (var i = event.resultIndex; i < event.results.length; i++) {
        if (event.results[i].isFinal) final += event.results[i][0].transcript;
        else interim += event.results[i][0].transcript;
      }
      if (final) {
        if (mode === 'title') {
          window.chrome.webview.postMessage('titleText:' + final);
        } else {
          var sel   = quill.getSelection(true);
          var index = sel ? sel.index : quill.getLength();
          var text  = quill.getText();
          if (index > 0 && text[index-1] !== ' ' && text[index-1] !== '\n')
            final = ' ' + final;
          quill.insertText(index, final, 'user');
          quill.setSelection(index + final.length, 0);
        }
      }
      document.getElementById('voiceStatus').textContent =
        mode === 'title' ? '... ' + interim : (interim ? '...' + interim : 'Listening...');
    };

    recognition.onerror = function(event) {
      document.getElementById('voiceStatus').textContent =
        event.error === 'no-speech' ? 'No speech detected.' : 'Error: ' + event.error;
    };

    recognition.onend = function() {
      isListening = false;
      document.getElementById('btnVoice').classList.remove('listening');
      document.getElementById('voiceStatus').textContent = '';
      mode = 'editor';
    };

    return true;
  }

  function toggleVoice() {
    if (!recognition && !initSpeech()) return;
    if (isListening) { recognition.stop(); return; }
    mode = 'editor';
    recognition.continuous = true;
    quill.focus();
    try { recognition.start(); } catch(e) {}
  }

  function startTitleDictation() {
    if (!recognition && !initSpeech()) return;
    if (isListening) { recognition.stop(); return; }
    mode = 'title';
    recognition.continuous = false;
    try { recognition.start(); } catch(e) {}
  }

  initSpeech();
</script>
</body>
</html>
""";

        /// <summary>
        /// The order of steps matters. CoreWebView2 exists only after EnsureCoreWebView2Async
        /// completes, so all CoreWebView2 events are hooked after that await. They are also hooked
        /// before Navigate, so the page's 'ready' message cannot arrive before its handler is
        /// attached.
        /// </summary>
        private async Task InitializeDescEditorAsync()
        {
            // Editor files live under LocalApplicationData\Calrator. WebView2 profile data goes in
            // its WebView2 subfolder, and the page and Quill assets go in Quill.
            var appData = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calrator");
            var userDataFolder = System.IO.Path.Combine(appData, "WebView2");
            var quillDir = System.IO.Path.Combine(appData, "Quill");
            // CreateDirectory does nothing if the folder already exists. It must run before the
            // file copies and WriteAllText below write into quillDir.
            System.IO.Directory.CreateDirectory(userDataFolder);
            System.IO.Directory.CreateDirectory(quillDir);

            // Passes a Chromium command-line switch that turns off the HideCursorWhileTyping
            // feature. This works together with the cursor rules in the page's CSS.
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                "--disable-features=HideCursorWhileTyping");

            // A null browser folder makes WebView2 use the installed runtime. The profile is kept
            // in userDataFolder instead of beside the executable.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, userDataFolder, options);

            await descEditor.EnsureCoreWebView2Async(env);

            // While the editor has focus, _descEditorFocused and
            // WebViewScrollViewer.WebViewHasFocus are both true. Losing focus clears both and also
            // resets any Mouse.OverrideCursor, so a cursor set for the editor does not stay on the
            // rest of the window.
            descEditor.GotFocus += (s, e) =>
            {
                _descEditorFocused = true;
                WebViewScrollViewer.WebViewHasFocus = true;
            };
            descEditor.LostFocus += (s, e) =>
            {
                _descEditorFocused = false;
                WebViewScrollViewer.WebViewHasFocus = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
            };
            // Microphone requests are granted without a prompt so the page's speech recognition
            // can start. Other permission kinds are left unhandled and keep WebView2's default
            // behaviour.
            descEditor.CoreWebView2.PermissionRequested += (s, e) =>
            {
                if (e.PermissionKind == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Microphone)
                {
                    e.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow;
                    e.Handled = true;
                }
            };

            // Quill assets ship under Resources\quill in the application folder. They are copied
            // into quillDir so they sit beside the generated page.
            var quillSrcDir = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "Resources", "quill");
            var srcJs = System.IO.Path.Combine(quillSrcDir, "quill.min.js");
            var srcCss = System.IO.Path.Combine(quillSrcDir, "quill.snow.css");
            var dstJs = System.IO.Path.Combine(quillDir, "quill.min.js");
            var dstCss = System.IO.Path.Combine(quillDir, "quill.snow.css");
            var dstHtml = System.IO.Path.Combine(quillDir, "editor.html");

            // Each asset is copied, overwriting the old copy, only if its source exists. If a
            // source is missing, whatever copy is already in quillDir is used; with no copy at
            // all, the page loads without Quill.
            if (System.IO.File.Exists(srcJs))
                System.IO.File.Copy(srcJs, dstJs, overwrite: true);
            if (System.IO.File.Exists(srcCss))
                System.IO.File.Copy(srcCss, dstCss, overwrite: true);

            // The page is rewritten on every start, so the file on disk always matches
            // BuildQuillEditorHtml.
            System.IO.File.WriteAllText(dstHtml, BuildQuillEditorHtml(), Encoding.UTF8);

            descEditor.CoreWebView2.WebMessageReceived += async (s, e) =>
            {
                var msg = e.TryGetWebMessageAsString();
                // 'ready' marks the editor usable and applies any HTML queued while the page
                // loaded. The field is cleared before the await so the queued HTML is applied only
                // once.
                if (msg == "ready")
                {
                    _descEditorReady = true;
                    if (_pendingDescHtml != null)
                    {
                        var html = _pendingDescHtml;
                        _pendingDescHtml = null;
                        await SetDescEditorHtmlAsync(html);
                    }
                }
                else if (msg == "changed")
                {
                    // Changes made while _editorLoading is set, or while no listing is selected,
                    // do not mark anything dirty. Otherwise both the editor flag and the listing's
                    // IsDirty are set and the subtitle shows the unsaved state.
                    if (!_editorLoading && _currentlyEditing != null)
                    {
                        _hasEditorChanges = true;
                        _currentlyEditing.IsDirty = true;
                        lblSubtitle.Text = "● Unsaved changes";
                    }
                }
                else if (msg.StartsWith("titleText:"))
                {
                    // Everything after the prefix replaces the title text. The update runs through
                    // the Dispatcher, and the caret is put at the end so the user can keep typing.
                    var text = msg.Substring("titleText:".Length);
                    this.Dispatcher.Invoke(() =>
                    {
                        txtTitle.Text = text;
                        txtTitle.Focus();
                        txtTitle.CaretIndex = txtTitle.Text.Length;
                    });
                }
            };

            descEditor.CoreWebView2.Navigate(new Uri(dstHtml).AbsoluteUri);
        }

        private static string DecodeStoredDescription(string? s)
        {
            if (string.IsNullOrEmpty(s) || !s.Contains("\\u"))
                return s;
            return System.Text.RegularExpressions.Regex.Replace(
                s,
                @"\\u([0-9a-fA-F]{4})",
                m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Before the page is ready, the HTML is only stored, with null turned into "". A later
        /// call replaces it, so only the latest HTML is applied on 'ready'.
        /// </summary>
        private async Task SetDescEditorHtmlAsync(string? html)
        {
            if (!_descEditorReady)
            {
                _pendingDescHtml = html ?? "";
                return;
            }

            // The HTML travels as Base64 so that quotes, backslashes and newlines cannot break the
            // script literal. The page turns it back into bytes with atob and decodes them with
            // TextDecoder as UTF-8 to restore non-ASCII text. For example, "é" is sent as "w6k=".
            var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html ?? ""));

            // The text-change listener is removed before setHtml and attached again after it, so
            // loading content does not post 'changed'. Each script call is awaited, which keeps
            // the three steps in order.
            await descEditor.CoreWebView2.ExecuteScriptAsync("quill.off('text-change');");
            await descEditor.CoreWebView2.ExecuteScriptAsync(
                $"(function(){{" +
                $"var b=\"{b64}\";" +
                $"var bin=atob(b);" +
                $"var bytes=new Uint8Array(bin.length);" +
                $"for(var i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);" +
                $"var decoded=new TextDecoder('utf-8').decode(bytes);" +
                $"setHtml(decoded);" +
                $"}})();");
            await descEditor.CoreWebView2.ExecuteScriptAsync(
                "quill.on('text-change',function(){window.chrome.webview.postMessage('changed');});");
        }

        /// <summary>
        /// Returns "" until the page is ready. ExecuteScriptAsync returns the script result as
        /// JSON, so a string result arrives wrapped in quotes with its characters escaped; this
        /// method unwraps it.
        /// </summary>
        private async Task<string> GetDescEditorHtmlAsync()
        {
            if (!_descEditorReady) return "";
            var html = await descEditor.CoreWebView2.ExecuteScriptAsync("getHtml();");
            if (!string.IsNullOrEmpty(html) && html.Length >= 2 && html[0] == '"')
            {
                html = html.Substring(1, html.Length - 2);
                html = System.Text.RegularExpressions.Regex.Replace(
                    html,
                    @"\\u([0-9a-fA-F]{4})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                // The other JSON escapes are undone with plain string replacements, applied in the
                // order written, with the escaped backslash last. For example, <\/p> becomes </p>.
                html = html
                    .Replace("\\\"", "\"")
                    .Replace("\\/", "/")
                    .Replace("\\n", "\n")
                    .Replace("\\r", "\r")
                    .Replace("\\t", "\t")
                    .Replace("\\\\", "\\");
            }
            return html ?? "";
        }

        /// <summary>
        /// Falls back to a context built from _currentUserId and 0 when no account is active.
        /// Clearing _activeAccountContext therefore switches every caller to this fallback.
        /// </summary>
        private EbayAccountContext _currentAccountContext =>
            _activeAccountContext ?? new EbayAccountContext(_currentUserId, 0);

        /// <summary>
        /// Stops early if no listing is selected or the listing has no eBay item ID. Otherwise it
        /// saves pending edits, asks for confirmation, then submits the revision and records the
        /// result.
        /// </summary>
        private async void OnReviseEbayClick(object sender, RoutedEventArgs e)
        {
            if (_currentlyEditing == null)
            {
                MessageBox.Show("Please select a listing first.",
                    "No Listing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrEmpty(_currentlyEditing.EbayItemId))
            {
                MessageBox.Show(
                    "This listing has no eBay Item ID.\n\n" +
                    "Only active listings on eBay can be revised.",
                    "No eBay Item ID", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Editor content is pushed into the listing and saved before the confirmation, so the
            // revision sends what is on screen. The save stands even if the user then answers No.
            if (_hasEditorChanges)
            {
                await PushEditorToModel(_currentlyEditing);
                await AutoSaveAsync(_currentlyEditing);
            }

            var resp = MessageBox.Show(
                "Submit your changes to this listing on eBay?\n\n" +
                "The live listing will update immediately.",
                "Revise on eBay",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            if (resp != MessageBoxResult.Yes) return;

            // The button is disabled only if the sender is a Button, to block repeat clicks while
            // the revise runs. The finally block turns it back on after success, failure or an
            // exception.
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;
            lblStatus.Text = $"Revising eBay item {_currentlyEditing.EbayItemId}...";

            try
            {
                // A new service is created on each click from the connection string and the
                // current account context. An empty list is passed as the second argument.
                var svc = new Calrator.Services.EbayTradingService(AppSettings.ConnectionString, _currentAccountContext);
                var listing = _currentlyEditing;
                var ok = await svc.ReviseItemFullAsync(listing, new List<string>());
                // A true result marks the listing synced in memory, clears its unsynced row style
                // and saves the flag. A false result only shows a warning toast that stays until
                // closed, and the listing's sync state is left as it was.
                if (ok)
                {
                    listing.IsSynced = true;
                    ClearUnsyncedRowStyle(listing);
                    await _listingRepo!.SetSyncedAsync(new[] { listing.ListingId }, true);
                    ShowToast("✅", $"Revised on eBay: {listing.Title}",
                        "#166534", "#F0FDF4", "#DCFCE7", autoDismiss: true);
                    lblStatus.Text = string.Empty;
                }
                else
                {
                    ShowToast("⚠️", "Revise may not have completed — please check your eBay listing.",
                        "#92400E", "#FFFBEB", "#FEF3C7", autoDismiss: false);
                    lblStatus.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the listing's sync state unchanged. It shows the message
                // both in the status bar and in an error dialog.
                lblStatus.Text = $"Revise failed: {ex.Message}";
                MessageBox.Show($"Failed to revise on eBay:\n\n{ex.Message}",
                    "Revise Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        public async void OnAddAccountClick(object sender, RoutedEventArgs e)
        {
            // Hands off to AddNewAccountAsync with no checks.
            await AddNewAccountAsync();
        }

        public async void OnConnectEbayClick(object sender, RoutedEventArgs e)
        {
            var connectionString = AppSettings.ConnectionString;
            // All accounts of the current user are loaded. The user is asked for confirmation only
            // if any of them reports IsConnected; otherwise adding goes ahead directly.
            var accounts = await EbayTokenService.GetAllAccountsAsync(connectionString, _currentUserId);
            if (accounts.Any(a => a.IsConnected))
            {
                var resp = MessageBox.Show(
                    "An eBay account is already connected.\n\nDo you want to add a different account?",
                    "Already Connected", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (resp != MessageBoxResult.Yes) return;
            }
            await AddNewAccountAsync();
        }

        public async void OnDisconnectEbayClick(object sender, RoutedEventArgs e)
        {
            var resp = MessageBox.Show(
                "Disconnect this eBay account?\n\nYou will no longer be able to submit or revise listings until you reconnect.",
                "Disconnect eBay", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (resp != MessageBoxResult.Yes) return;

            // The account disconnected is the one _currentAccountContext points to, which may be
            // the fallback context. Clearing _activeAccountContext afterwards makes later calls
            // use that fallback.
            var svc = new EbayTokenService(AppSettings.ConnectionString,
                _currentAccountContext);
            await svc.DisconnectAsync();
            _activeAccountContext = null;
            lblStatus.Text = "eBay account disconnected.";
            MessageBox.Show("eBay account disconnected.",
                "Disconnected", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void OnBulkImportClick(object sender, RoutedEventArgs e)
        {
            // The import window is modeless and owned by the main window, so the main window stays
            // usable while its status messages go to lblStatus.
            var importWindow = new ImportProgressWindow
            {
                Owner = this
            };

            importWindow.OnStatusUpdate += (msg) =>
            {
                lblStatus.Text = msg;
            };

            importWindow.Show();
            // The import is started only after the window is shown. Listings are reloaded from the
            // database when the window closes.
            importWindow.StartImport(AppSettings.ConnectionString, _currentAccountContext);

            importWindow.Closed += async (s, args) =>
            {
                await LoadListingAsync();
            };
        }

        private async void OnResumeDescriptionsClick(object sender, RoutedEventArgs e)
        {
            // Runs the same import window with descriptionsOnly set, so only descriptions are
            // fetched.
            var importWindow = new ImportProgressWindow { Owner = this };

            importWindow.OnStatusUpdate += (msg) =>
            {
                lblStatus.Text = msg;
            };

            importWindow.Show();
            importWindow.StartImport(AppSettings.ConnectionString, _currentAccountContext, descriptionsOnly: true);

            // The fetched descriptions are in the database; reloading shows them.
            importWindow.Closed += async (s, args) => await LoadListingAsync();
        }
    }
}
