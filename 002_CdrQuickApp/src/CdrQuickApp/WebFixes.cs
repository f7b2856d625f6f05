/*
 * Lets a WPF window hosting WebView2 adjust the page it shows, through an OLE drop-target
 * interface with its point struct and through JavaScript strings injected into the page. The
 * scripts send JSON strings to the host with window.chrome.webview.postMessage and react to host
 * messages from its 'message' event; for example, winState switches the page-drawn window edge
 * between framed and maximized styles. The drop bridge runs only in the top frame: it turns file
 * handles from a cdrFiles message's additionalObjects into a synthetic window drop event. The CDR
 * drop script's capturing listener catches that event, reads the files into memory, and hands them
 * to a file input accepting .cdr or uploads them to BASE + '/api/drop', where BASE is the
 * placeholder __TRANSIT_BASE__ in the template.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace CDRQuickApp {
  /// <summary>
  /// COM declaration of the OLE drop-target interface. The GUID is the system's IID_IDropTarget.
  /// Because it is declared as IUnknown-based, the order of the four methods sets the vtable slots,
  /// so do not reorder, insert or remove members.
  /// </summary>
  [ComImport, Guid("00000122-0000-0000-C000-000000000046"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDropTarget {
    /// <summary>
    /// Called once when a drag enters the target, with the dragged COM data object, the key and
    /// mouse-button flags and the cursor point. pdwEffect arrives holding the effects the source
    /// allows, and the implementation writes back the one it will accept; leaving it unchanged
    /// accepts every allowed effect. The void return relies on the default HRESULT mapping: a
    /// normal return reports success, and a thrown exception is turned into a failing HRESULT for
    /// the native caller.
    /// </summary>
    void DragEnter([In, MarshalAs(UnmanagedType.Interface)]
                   System.Runtime.InteropServices.ComTypes.IDataObject data, [In] uint grfKeyState, [In] POINTL pt,
                   [In, Out] ref uint pdwEffect);
    /// <summary>
    /// Called repeatedly while the cursor moves over the target or the key state changes. It
    /// carries no data object, so anything decided about the payload in DragEnter has to be kept by
    /// the implementer until Drop or DragLeave. The same in/out effect rule applies as in
    /// DragEnter, and the effect written here is what the source uses for its cursor feedback on
    /// each move.
    /// </summary>
    void DragOver([In] uint grfKeyState, [In] POINTL pt, [In, Out] ref uint pdwEffect);
    /// <summary>
    /// Called when the drag leaves the target or is cancelled, and never after Drop. It takes no
    /// arguments and so cannot tell why the drag ended, which makes it the place to undo whatever
    /// DragEnter set up, such as a prompt shown during the drag.
    /// </summary>
    void DragLeave();
    /// <summary>
    /// Final call of a completed drag, receiving the data object again along with the last key
    /// state and point; DragLeave does not follow it, so cleanup has to happen here too. The value
    /// written to pdwEffect tells the source which effect was actually performed, and writing none
    /// reports that nothing was taken. Parameters are marshalled by position and type, so POINTL
    /// must stay two sequential 32-bit fields passed by value.
    /// </summary>
    void Drop([In, MarshalAs(UnmanagedType.Interface)]
              System.Runtime.InteropServices.ComTypes.IDataObject data, [In] uint grfKeyState, [In] POINTL pt,
              [In, Out] ref uint pdwEffect);
  }
  /// <summary>
  /// Two 32-bit LONGs, as the native caller passes them by value. Sequential layout keeps x
  /// before y.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] public struct POINTL { public int x; public int y; }

  // 注入页面的脚本单列在这里
  public static class WebFixes {
    /// <summary>
    /// Assigns a single global string on window that page code can test to detect that it runs
    /// inside the desktop host. Unlike the other scripts it needs no wrapper function or try block,
    /// since it declares no variables and calls nothing that can throw.
    /// </summary>
    public const string HostMarkerScript = "window.SYRITIA_HOST='desktop';";
    // WebView2 盖住了 WPF 窗口描边，用页面内铺满的描边补上，窗口最大化时隐藏
    public const string WindowEdgeScript = @"
(function () {
  function edge() { return document.getElementById('__cdrqa_edge'); }
  function paint(max) {
    var el = edge();
    if (!el) return;
    el.style.borderColor = max ? 'transparent' : '#d0d2d5';
    el.style.borderRadius = max ? '0' : '0 0 10px 10px';
  }
  function add() {
    if (!document.body || edge()) return;
    var d = document.createElement('div');
    d.id = '__cdrqa_edge';
    // WebView2 盖住 WPF 描边，左右下三边和下方两个圆角由页面补。圆角半径必须和窗口区域一致（10），
    // 区域是按同一个圆逐行生成的，所以这圈弧不会被裁。
    d.style.cssText = 'position:fixed;left:0;top:0;right:0;bottom:0;border:1px solid #d0d2d5;border-top:0;border-radius:0 0 10px 10px;pointer-events:none;z-index:2147483647;';
    document.body.appendChild(d);
  }
  try {
    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.addEventListener('message', function (ev) {
        try {
          var m = ev.data;
          if (typeof m === 'string') m = JSON.parse(m);
          if (m && m.type === 'winState') paint(!!m.maximized);
        } catch (e) {}
      });
    }
  } catch (e) {}
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', add);
  else add();
})();
";
    /// <summary>
    /// Patches XMLHttpRequest.prototype, so it affects only requests opened after it runs; open
    /// stores the URL on the instance for send to test. For a qr-login/create call with a string
    /// JSON body, the redirect is resolved against the page origin, and a path of exactly /login or
    /// /login/ becomes /app/login, keeping query and hash: '/login?next=2' is sent as the origin
    /// plus '/app/login?next=2'. Non-string bodies and parse failures leave the body as given. Poll
    /// results are posted only when status plus ' token' differs from the shared last value, so
    /// repeated identical polls send one message.
    /// </summary>
    public const string QrRedirectFixScript = @"
(function () {
  function post(o) {
    try { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e) {}
  }
  var origOpen = XMLHttpRequest.prototype.open;
  var origSend = XMLHttpRequest.prototype.send, last = '';
  XMLHttpRequest.prototype.open = function (method, url) {
    this.__syritiaUrl = String(url || '');
    return origOpen.apply(this, arguments);
  };
  XMLHttpRequest.prototype.send = function (body) {
    try {
      if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1 && typeof body === 'string') {
        var data = JSON.parse(body);
        if (data && typeof data.redirect === 'string') {
          var u = new URL(data.redirect, window.location.origin);
          if (u.pathname === '/login' || u.pathname === '/login/') {
            u.pathname = '/app/login';
            data.redirect = u.toString();
            body = JSON.stringify(data);
            post({ type: 'qrRedirectPatched', redirect: data.redirect });
          }
        }
      }
    } catch (e) { post({ type: 'qrRedirectPatchError', error: String(e) }); }
    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/create') !== -1) {
      var xhr = this;
      xhr.addEventListener('loadend', function () {
        try {
          var resp = JSON.parse(xhr.responseText);
          var qr = resp && resp.data && resp.data.qrUrl;
          if (qr) post({ type: 'qrUrl', url: qr });
        } catch (e) {}
      });
    }
    if (this.__syritiaUrl && this.__syritiaUrl.indexOf('/api/auth/qr-login/poll') !== -1) {
      var px = this;
      px.addEventListener('loadend', function () {
        try {
          var r = JSON.parse(px.responseText), d = (r && r.data) || {};
          var st = String(d.status || '') + (d.token ? ' token' : '');
          if (st !== last) { last = st; post({ type: 'qrPoll', status: st }); }
        } catch (e) {}
      });
    }
    return origSend.call(this, body);
  };
})();
";
    /// <summary>
    /// Hides buttons that hold an img whose src contains download-windows.svg or whose text, with
    /// all whitespace removed, equals one of two fixed labels. buttonFromImg tries
    /// closest('button'), then walks at most four parents, and yields null when no button is found;
    /// hideButton ignores null. The data attribute stops repeat work, and display none with
    /// important priority overrides page styles. The observer sees only added elements, so the
    /// rescans at 2 and 6 seconds also catch text or src changes on existing nodes.
    /// </summary>
    public const string HideDownloadPcScript = @"
(function () {
  var ICON = 'img[src*=""download-windows.svg""]';
  function hideButton(btn) {
    try {
      if (!btn || btn.getAttribute('data-syritia-hide-pc') === '1') return;
      btn.setAttribute('data-syritia-hide-pc', '1');
      btn.style.setProperty('display', 'none', 'important');
    } catch (e) {}
  }
  function buttonFromImg(img) {
    var btn = null;
    try { btn = img.closest ? img.closest('button') : null; } catch (e) {}
    if (btn) return btn;
    var p = img.parentElement;
    for (var i = 0; i < 4 && p; i++) {
      if (p.tagName === 'BUTTON') return p;
      p = p.parentElement;
    }
    return null;
  }
  function checkText(btn) {
    try {
      var t = (btn.textContent || '').replace(/\s+/g, '');
      if (t === '下载电脑版' || t === '下载桌面版') hideButton(btn);
    } catch (e) {}
  }
  function scan(root) {
    try {
      if (!root || root.nodeType !== 1) return;
      if (root.tagName === 'IMG' && root.src && root.src.indexOf('download-windows.svg') !== -1) {
        hideButton(buttonFromImg(root));
      }
      if (root.tagName === 'BUTTON') checkText(root);
      var imgs = root.querySelectorAll(ICON);
      for (var i = 0; i < imgs.length; i++) hideButton(buttonFromImg(imgs[i]));
      var buttons = root.querySelectorAll('button');
      for (var j = 0; j < buttons.length; j++) checkText(buttons[j]);
    } catch (e) {}
  }
  function boot() {
    scan(document.documentElement);
    try {
      var mo = new MutationObserver(function (muts) {
        for (var i = 0; i < muts.length; i++) {
          var nodes = muts[i].addedNodes;
          for (var j = 0; j < nodes.length; j++) {
            if (nodes[j] && nodes[j].nodeType === 1) scan(nodes[j]);
          }
        }
      });
      mo.observe(document.documentElement || document, { childList: true, subtree: true });
    } catch (e) {}
    setTimeout(function () { scan(document.documentElement); }, 2000);
    setTimeout(function () { scan(document.documentElement); }, 6000);
  }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', boot);
  else boot();
})();
";
    // 文件是直接从微信聊天记录拖进来的。先把文件整个读进内存，交给页面里接收 .cdr 的文件输入框；
    // 页面还没有输入框时，把文件传到中转站（__TRANSIT_BASE__），再把返回的 id 发给宿主。
    // 子框架里拿不到宿主通道时，经顶层框架转交。中转站没有应答时给出明确提示。
    public const string CdrDropScriptTemplate = @"
(function () {
  var BASE = '__TRANSIT_BASE__';
  var overlay = null, hideTimer = null;
  function ui(text) {
    if (!document.body) return;
    if (!overlay) {
      overlay = document.createElement('div');
      overlay.style.cssText = 'position:fixed;inset:0;z-index:2147483647;display:none;align-items:center;justify-content:center;background:rgba(20,20,30,.72);color:#fff;font:600 20px/1.6 sans-serif;text-align:center;border:3px dashed #4da3ff;pointer-events:none;';
      document.body.appendChild(overlay);
    }
    overlay.textContent = text;
    overlay.style.display = 'flex';
    if (hideTimer) { clearTimeout(hideTimer); hideTimer = null; }
  }
  function hide() { if (overlay) overlay.style.display = 'none'; }
  function hasFiles(dt) {
    if (!dt) return false;
    var ts = dt.types;
    if (ts) { for (var i = 0; i < ts.length; i++) if (ts[i] === 'Files') return true; }
    return false;
  }
  function cdrFiles(list) {
    var out = [];
    if (!list) return out;
    for (var i = 0; i < list.length; i++) {
      var f = list[i];
      if (f && /\.cdr$/i.test(f.name || '')) out.push(f);
    }
    return out;
  }

  function hostChannel() {
    try {
      if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) return true;
    } catch (e) {}
    return false;
  }
  function hostPost(obj) {
    if (hostChannel()) {
      try { window.chrome.webview.postMessage(JSON.stringify(obj)); return true; } catch (e) {}
    }
    try {
      if (window.top && window.top !== window.self) { window.top.postMessage({ syritiaCdrDrop: obj }, '*'); return true; }
    } catch (e2) {}
    return false;
  }
  // 顶层框架替子框架转交：只认本脚本约定的两种类型，来源必须是自己名下的子框架
  window.addEventListener('message', function (ev) {
    try {
      if (window.top !== window.self || !hostChannel()) return;
      var d = ev.data;
      if (!d || !d.syritiaCdrDrop) return;
      if (ev.source && ev.source.parent !== window) return;
      var m = d.syritiaCdrDrop;
      if (m.type === 'cdrDrop') {
        var ids = [];
        var src = m.ids || [];
        for (var i = 0; i < src.length && i < 20; i++) {
          ids.push(String(src[i]).replace(/[^0-9A-Za-z_.\-]/g, '').slice(0, 40));
        }
        window.chrome.webview.postMessage(JSON.stringify({ type: 'cdrDrop', ids: ids }));
      } else if (m.type === 'cdrDropReady') {
        window.chrome.webview.postMessage(JSON.stringify({ type: 'cdrDropReady', base: String(m.base || '') }));
      }
    } catch (e) {}
  });

  // 先把文件整个读进内存再交给应用：微信聊天里没下载过的文件是虚的，
  // 直接丢给应用会在读取阶段无声卡死（应用连正在上传都来不及显示），读一遍才有进度和超时。
  function readAll(files, done) {
    var out = [], i = 0, last = Date.now(), stuck = null;
    var say = function (f, loaded) {
      ui('正在读取 ' + f.name + '　' + (loaded / 1048576).toFixed(1) + ' / ' + (f.size / 1048576).toFixed(1) + 'MB');
    };
    stuck = setInterval(function () {
      if (Date.now() - last < 20000) return;
      clearInterval(stuck);
      ui('这个文件读不出来：微信里它可能还没下载完，先在微信里点开下载一次，再拖进来');
      setTimeout(hide, 6000);
      done(null);
    }, 1000);
    var next = function () {
      if (i >= files.length) { clearInterval(stuck); done(out); return; }
      var f = files[i];
      var rd = new FileReader();
      say(f, 0);
      rd.onprogress = function (ev) { last = Date.now(); if (ev.lengthComputable) say(f, ev.loaded); };
      rd.onload = function () {
        last = Date.now();
        try { out.push(new File([rd.result], f.name, { type: 'application/octet-stream' })); }
        catch (e) { out.push(new File([f], f.name, { type: 'application/octet-stream' })); }
        i++; next();
      };
      rd.onerror = rd.onabort = function () {
        clearInterval(stuck);
        ui('读取失败：' + f.name);
        setTimeout(hide, 4000);
        done(null);
      };
      rd.readAsArrayBuffer(f);
    };
    next();
  }

  function findCdrInput() {
    var ins = document.querySelectorAll('input[type=file]');
    for (var i = 0; i < ins.length; i++) {
      if (/\.cdr/i.test(ins[i].accept || '')) return ins[i];
    }
    return null;
  }
  var handed = false;
  function handToApp(files) {
    if (handed) return true;
    var input = findCdrInput();
    if (!input) return false;
    var dt;
    try {
      dt = new DataTransfer();
      for (var i = 0; i < files.length; i++) dt.items.add(files[i]);
      input.files = dt.files;
    } catch (e) { return false; }
    handed = true;
    clearInterval(pollTimer);
    try { input.dispatchEvent(new Event('change', { bubbles: true })); } catch (e2) {}
    hide();
    return true;
  }

  var depth = 0;
  var pollTimer = null;
  var dragWatch = null;
  function markDragging() {
    ui('松开：导入 CDR 到 3D 建模');
    // 拖拽中途直接从窗口上消失时不会有 dragleave，留个看门狗免得提示一直挂着挡住画面
    if (dragWatch) clearTimeout(dragWatch);
    dragWatch = setTimeout(function () { depth = 0; hide(); }, 3000);
  }
  window.addEventListener('dragenter', function (e) {
    if (!hasFiles(e.dataTransfer)) return;
    e.preventDefault(); e.stopPropagation();
    depth++;
    markDragging();
  }, true);
  window.addEventListener('dragover', function (e) {
    if (!hasFiles(e.dataTransfer)) return;
    e.preventDefault(); e.stopPropagation();
    e.dataTransfer.dropEffect = 'copy';
    markDragging();
  }, true);
  window.addEventListener('dragleave', function (e) {
    if (!hasFiles(e.dataTransfer)) return;
    depth = depth > 0 ? depth - 1 : 0;
    if (depth === 0) hide();
  }, true);
  window.addEventListener('drop', function (e) {
    if (!hasFiles(e.dataTransfer)) return;
    e.preventDefault(); e.stopPropagation();
    depth = 0;
    handed = false;
    if (dragWatch) { clearTimeout(dragWatch); dragWatch = null; }
    var files = cdrFiles(e.dataTransfer.files);
    if (!files.length) { hide(); return; }
    readAll(files, function (mem) {
      if (!mem) return;
      if (handToApp(mem)) return;
      // 这一页还没有导入入口：先传中转站，同时等入口就绪（应用可能还在启动）
      pollTimer = setInterval(function () { handToApp(mem); }, 500);
      setTimeout(function () { clearInterval(pollTimer); }, 15000);
      var done = [];
      var step = function (i) {
        if (i >= mem.length) {
          if (handed) return;
          if (!done.length) { ui('中转站没有应答，请确认后端已启动'); setTimeout(hide, 2500); return; }
          ui('导入完成，正在打开 3D 建模…');
          if (!hostPost({ type: 'cdrDrop', ids: done })) ui('没连上宿主，请稍后重试');
          setTimeout(hide, 1500);
          return;
        }
        var f = mem[i];
        ui('正在上传 ' + f.name + '（' + Math.ceil(f.size / 1048576) + 'MB，第 ' + (i + 1) + '/' + mem.length + ' 个）');
        var xhr = new XMLHttpRequest();
        xhr.open('POST', BASE + '/api/drop?name=' + encodeURIComponent(f.name));
        xhr.timeout = 300000;
        xhr.upload.onprogress = function (ev) {
          if (ev.lengthComputable) ui('正在上传 ' + f.name + '　' + (ev.loaded / 1048576).toFixed(1) + ' / ' + (f.size / 1048576).toFixed(1) + 'MB');
        };
        xhr.onload = function () {
          try {
            var r = JSON.parse(xhr.responseText);
            var id = r && r.data && r.data.id;
            if (id !== undefined && id !== null) done.push(String(id));
          } catch (err) {}
          step(i + 1);
        };
        xhr.ontimeout = xhr.onerror = function () { step(i + 1); };
        xhr.send(f);
      };
      step(0);
    });
  }, true);
  try { hostPost({ type: 'cdrDropReady', base: BASE }); } catch (e) {}
})();
";
    // 拖放由宿主接管（WindowDropTarget），页面收不到拖拽事件：宿主的提示文字经 __cdrqaDropOverlay 显示；
    // 宿主解出的文件句柄随 cdrFiles 消息送来，取出文件后像浏览器拖放一样派发 drop，交给上面的脚本。
    public const string DropBridgeScript = @"
(function () {
  if (window.top !== window.self) return;
  var box = null;
  window.__cdrqaDropOverlay = function (text) {
    if (!document.body) return;
    if (!box) {
      box = document.createElement('div');
      box.style.cssText = 'position:fixed;inset:0;z-index:2147483647;display:none;align-items:center;justify-content:center;background:rgba(20,20,30,.72);color:#fff;font:600 20px/1.6 sans-serif;text-align:center;border:3px dashed #4da3ff;pointer-events:none;';
      document.body.appendChild(box);
    }
    box.textContent = text || '';
    box.style.display = text ? 'flex' : 'none';
  };
  try {
    window.chrome.webview.addEventListener('message', function (ev) {
      var m = ev.data;
      if (typeof m === 'string') { try { m = JSON.parse(m); } catch (e) { return; } }
      if (!m || m.type !== 'cdrFiles' || !ev.additionalObjects) return;
      var hs = [];
      for (var i = 0; i < ev.additionalObjects.length; i++) if (ev.additionalObjects[i]) hs.push(ev.additionalObjects[i].getFile());
      Promise.all(hs).then(function (files) {
        var dt = new DataTransfer();
        for (var j = 0; j < files.length; j++) dt.items.add(files[j]);
        window.dispatchEvent(new DragEvent('drop', { dataTransfer: dt, bubbles: true, cancelable: true }));
      }).catch(function () {});
    });
  } catch (e) {}
})();
";
  }
}
