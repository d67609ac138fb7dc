// 字醒面板：通过 chrome.webview 与 WelteToCDR.exe 通信，每条消息为 {id, method, payload}，
// 回复经 window.__weltetoDeliver(base64 UTF-8 JSON {id, ok, result | error}) 送回。
(function () {
  var $ = function (id) { return document.getElementById(id); };
  var pending = {}, next = 1, lines = [], active = -1, capture = null, fonts = null;

  function send(method, payload, progress) {
    return new Promise(function (resolve, reject) {
      var id = String(next++);
      pending[id] = { resolve: resolve, reject: reject, progress: progress };
      chrome.webview.postMessage({ id: id, method: method, payload: payload || {} });
    });
  }
  window.__weltetoDeliver = function (encoded) {
    var bytes = Uint8Array.from(atob(encoded), function (c) { return c.charCodeAt(0); });
    var message = JSON.parse(new TextDecoder().decode(bytes)), waiting = pending[message.id];
    if (!waiting) return;
    if (message.ok === "progress") { if (waiting.progress) waiting.progress(message.result); return; }
    delete pending[message.id];
    if (message.ok === true) waiting.resolve(message.result); else waiting.reject(new Error(message.error));
  };
  function say(text, error) { $("status").textContent = text || ""; $("status").className = error ? "error" : ""; }
  function run(work) { return function () { say(""); Promise.resolve().then(work).catch(function (e) { say(e.message, true); }); }; }
  function session() { return document.querySelector("input[name=session]:checked").value; }
  function host(action, payload) { return send("host", { action: action, session: session(), payload: payload || {} }); }

  // 授权
  var states = { none: "未授权", trial: "试用中", active: "已激活", expired: "试用已结束" };
  function showLicense(status) {
    var text = (states[status.state] || status.state) + (status.expires ? "，到期：" + new Date(status.expires * 1000).toLocaleString() : "");
    $("license").textContent = text + (status.reason ? "（" + status.reason + "）" : "");
    if (status.error) say(status.error, true);
  }
  $("trial").onclick = run(function () { return send("license", { action: "trial" }).then(showLicense); });
  $("activate").onclick = run(function () { return send("license", { action: "activate", code: $("code").value }).then(showLicense); });
  $("deactivate").onclick = run(function () { return send("license", { action: "deactivate" }).then(showLicense); });
  $("shop").onclick = run(function () { return send("shop").then(function (r) { if (!r.opened) say("无法打开购买页面。", true); }); });
  $("website").onclick = run(function () { return send("website").then(function (r) { if (!r.opened) say("无法打开官网。", true); }); });

  // 更新
  $("check").onclick = run(function () {
    return send("update", { action: "check" }).then(function (r) {
      $("update").textContent = r.newer ? "有新版本 " + r.latest + "（当前 " + r.current + "）" + (r.automatic ? "，可自动更新" : "") : "已是最新版本 " + r.current;
    });
  });
  $("download").onclick = run(function () { return send("update", { action: "open" }).then(function (r) { if (!r.opened) say("无法打开下载页。", true); }); });
  var stages = { starting: "正在启动", checking: "正在检查", downloading: "正在下载", verifying: "正在校验", ready: "关闭 CorelDRAW 后开始安装", installing: "正在安装", done: "更新完成", error: "更新失败" };
  function showUpdate(status) {
    var text = (stages[status.stage] || "") + (status.version ? " " + status.version : "");
    if (status.stage === "downloading" && status.total) text += " " + Math.round(100 * status.done / status.total) + "%";
    $("update").textContent = text + (status.error ? "：" + status.error : "");
    if (["starting", "checking", "downloading", "verifying", "ready", "installing"].indexOf(status.stage) >= 0)
      setTimeout(function () { host("ping", { weltetoUpdate: "status" }).then(showUpdate).catch(function (e) { say(e.message, true); }); }, 1500);
  }
  $("auto").onclick = run(function () { return host("ping", { weltetoUpdate: "start" }).then(showUpdate); });

  // 文档
  $("capture").onclick = run(function () {
    var scope = $("scope").value;
    capture = null; $("image").removeAttribute("src");
    say("正在识别…");
    return host("capture", { scope: scope, index: Number($("page").value) - 1 }).then(function (r) {
      if (r.empty) { say("第 " + (r.artboard + 1) + " 页没有可识别的对象。"); return; }
      capture = r;
      say("已识别 " + r.count + " 个对象" + (r.name ? "（" + r.name + "）" : "") + "，请为每行输入文字并框选。");
      return send("image", { session: r.mode }).then(function (image) { $("image").src = image.src; });
    });
  });
  $("merge").onclick = run(function () { return host("mergeText").then(function (r) { say("已合并 " + r.count + " 个文本框，共 " + r.rows + " 行。"); }); });
  $("split").onclick = run(function () {
    return host("splitText").then(function (r) { say("已拆分 " + r.count + " 个文本框，得到 " + r.lines + " 行" + (r.skipped ? "，跳过 " + r.skipped + " 个单行文本框" : "") + (r.converted ? "；部分对齐方式已改为左对齐" : "") + "。"); });
  });

  // 文字行与框选
  function render() {
    var list = $("lines"), stage = $("stage");
    list.innerHTML = "";
    Array.prototype.slice.call(stage.querySelectorAll(".box")).forEach(function (b) { stage.removeChild(b); });
    lines.forEach(function (line, i) {
      var row = document.createElement("div"), input = document.createElement("input"), pick = document.createElement("button");
      row.className = "line" + (i === active ? " active" : "");
      input.type = "text"; input.value = line.text; input.placeholder = "第 " + (i + 1) + " 行文字";
      input.oninput = function () { line.text = input.value; };
      pick.textContent = "框选"; pick.onclick = function () { active = i; render(); };
      row.appendChild(input); row.appendChild(pick);
      if (line.result) {
        var note = document.createElement("div"), box = document.createElement("div");
        note.className = "note"; note.textContent = line.result.error || line.result.note || "";
        box.className = "candidates";
        (line.result.candidates || []).forEach(function (c) {
          var item = document.createElement("div"), img = new Image();
          item.className = "candidate" + (line.font === c.name ? " picked" : "");
          img.src = "data:image/png;base64," + c.png;
          item.appendChild(img);
          item.appendChild(document.createTextNode(c.family + " · " + c.name + " " + c.score.toFixed(3)));
          item.onclick = function () { line.font = c.name; render(); };
          box.appendChild(item);
        });
        row.appendChild(note); row.appendChild(box);
      }
      list.appendChild(row);
      if (line.box) {
        var mark = document.createElement("div");
        mark.className = "box" + (i === active ? " active" : "");
        mark.style.left = 100 * line.box.x + "%"; mark.style.width = 100 * line.box.width + "%";
        mark.style.top = 100 * (1 - line.box.y - line.box.height) + "%"; mark.style.height = 100 * line.box.height + "%";
        stage.appendChild(mark);
      }
    });
  }
  $("add").onclick = function () { lines.push({ text: "" }); active = lines.length - 1; render(); };
  $("whole").onclick = function () {
    if (active < 0) { lines.push({ text: "" }); active = lines.length - 1; }
    lines[active].box = { x: 0, y: 0, width: 1, height: 1 }; render();
  };
  var start = null;
  function at(e) {
    var r = $("image").getBoundingClientRect();
    return { x: Math.min(1, Math.max(0, (e.clientX - r.left) / r.width)), y: Math.min(1, Math.max(0, (e.clientY - r.top) / r.height)) };
  }
  $("stage").onmousedown = function (e) { if (active >= 0 && $("image").src) { start = at(e); e.preventDefault(); } };
  document.onmouseup = function (e) {
    if (!start) return;
    var end = at(e), left = Math.min(start.x, end.x), right = Math.max(start.x, end.x), top = Math.min(start.y, end.y), bottom = Math.max(start.y, end.y);
    start = null;
    // 分数坐标，y 从图片底边量起。
    if (right - left > 0.002 && bottom - top > 0.002) lines[active].box = { x: left, y: 1 - bottom, width: right - left, height: bottom - top };
    render();
  };

  // 匹配与重建
  function loadFonts() {
    if (fonts) return Promise.resolve(fonts);
    return host("fonts").then(function (list) { fonts = list; return list; });
  }
  $("match").onclick = run(function () {
    if (!capture) throw new Error("请先识别。");
    var chosen = lines.filter(function (l) { return l.box; });
    if (!chosen.length) throw new Error("请先输入文字并框选每一行。");
    return loadFonts().then(function (list) {
      var request = {
        session: capture.mode, photo: capture.mode === "overlay",
        fonts: list.map(function (f) { return f.name; }), fontStyles: list.map(function (f) { return [f.family, f.style]; }),
        lines: chosen.map(function (l) { return { text: l.text, x: l.box.x, y: l.box.y, width: l.box.width, height: l.box.height }; })
      };
      return send("match", request, function (p) { $("progress").textContent = "第 " + p.line + "/" + p.lines + " 行：" + p.done + "/" + p.total; });
    }).then(function (result) {
      $("progress").textContent = "已比较 " + result.resolved + "/" + result.requested + " 个字体。";
      result.lines.forEach(function (r) {
        var line = chosen[r.index];
        line.result = r;
        if (r.candidates.length && !line.font) line.font = r.candidates[0].name;
      });
      render();
    });
  });
  $("rebuild").onclick = run(function () {
    if (!capture) throw new Error("请先识别。");
    var chosen = lines.filter(function (l) { return l.box && l.font; });
    if (!chosen.length) throw new Error("请先匹配并为每行选择字体。");
    return host("rebuild", {
      mode: capture.mode, token: capture.token,
      lines: chosen.map(function (l) { return { text: l.text, font: l.font, box: [l.box.x, l.box.y, l.box.width, l.box.height] }; })
    }).then(function (r) { capture = null; say("已重建 " + r.count + " 行文字。"); });
  });

  window.addEventListener("beforeunload", function () { send("cleanup", { all: true }); });
  run(function () { return send("license", { action: "status" }).then(showLicense); })();
  run(function () { return host("ping").then(function (r) { $("version").textContent = r.name + " " + r.version; }); })();
})();
