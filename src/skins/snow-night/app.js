// snow-night 皮肤脚本：接收宿主消息（config / lyrics / clock / backdrop / audio / guide / notice），
// 按时钟绘制歌词；拖动、滚轮与双击发回宿主。
(function () {
  var body = document.body, root = document.documentElement.style;
  var host = window.chrome && window.chrome.webview;
  var $ = function (s) { return document.querySelector(s); };
  var c = {}, lines = [], meta = { title: '', artist: '' };
  var clock = { pos: 0, at: performance.now(), playing: false };
  var backdrop = null, shown = -2, level = 0;

  var THEMES = {
    Ice: ['#ffffff', '#cfeaff', '#7cc8ff'], Moon: ['#fdfbf2', '#e8e2c8', '#b9c4ff'], SnowWhite: ['#fffaf0', '#ffe7b8', '#ffd98a'],
    Sunset: ['#ffe2a8', '#ff8fa3', '#ff9a6b'], Aurora: ['#9bf6ff', '#c7a6ff', '#6ee7c0']
  };
  var PALETTES = {
    Ice: [null, null, '#7cc8ff'], Warm: ['#fff3dc', null, '#ffc46b'], Mint: [null, null, '#6ee7c0'], Sakura: [null, null, '#ff9cc2'],
    Aurora: ['#7cf2ff', '#b07cff', '#7cf2ff'], Sunset: ['#ffd27a', '#ff7a8a', '#ffb07a']
  };
  var HEX = /^#[0-9a-fA-F]{6}$/;

  function send(msg) { if (host) host.postMessage(msg); }
  function toggle(cls, on) { body.classList.toggle(cls, !!on); }
  function setPrefixed(prefix, value) {
    body.className.split(' ').forEach(function (k) { if (k.indexOf(prefix) === 0) body.classList.remove(k); });
    body.classList.add(prefix + value);
  }
  function hexToRgb(h) { return parseInt(h.substr(1, 2), 16) + ',' + parseInt(h.substr(3, 2), 16) + ',' + parseInt(h.substr(5, 2), 16); }

  function applyConfig(cfg) {
    c = cfg;
    root.setProperty('--size', c.FontSize + 'px');
    root.setProperty('--spacing', c.LetterSpacing + 'px');
    root.setProperty('--weight', c.FontWeight || 500);
    body.style.opacity = c.Opacity;
    root.setProperty('--glow-px', Math.round(14 * c.GlowScale) + 'px');
    root.setProperty('--tilt-x', c.TiltX + 'deg');
    root.setProperty('--tilt-y', c.TiltY + 'deg');
    root.setProperty('--tilt-z', c.TiltZ + 'deg');
    root.setProperty('--depth', c.Shadow3dDepth > 0.15 ? c.Shadow3dDepth : 1);
    document.getElementById('font-face').textContent = c.FontUrl
      ? '@font-face { font-family: "SnowCustom"; src: url("' + c.FontUrl + '"); }' : '';
    root.setProperty('--font', (c.FontUrl ? '"SnowCustom", ' : '') + '"' + (c.FontFamily || 'Noto Serif SC') + '", serif');
    document.getElementById('custom-css').textContent = c.CustomCss || '';
    setPrefixed('anim-', c.AnimStyle || 'RiseFade');
    setPrefixed('speed-', c.MotionSpeed || 'Normal');
    setPrefixed('layout-', c.LyricLayout || 'Dual');
    setPrefixed('align-', c.TextAlign || 'Center');
    setPrefixed('shadow-', c.TextShadowStyle || 'Soft');
    setPrefixed('s3d-', c.Shadow3dStyle || 'Float');
    toggle('no-sweep', !c.KaraokeSweep);
    toggle('lift', c.EnableWordLift);
    toggle('show-trans', c.ShowTranslation);
    toggle('show-romaji', c.ShowRomaji);
    toggle('meta', c.ShowMeta);
    toggle('halo', c.AmbientHalo);
    toggle('particles', c.EnableParticles);
    toggle('locked', c.Locked);
    if (!c.EnableAudioReactive) level = 0;
    var layout = c.LyricLayout || 'Dual';
    toggle('has-prev', layout === 'Triple' ? c.ShowPrevLine : layout === 'Dual' && c.ShowPrevLine && !c.ShowNextLine);
    toggle('has-next', layout !== 'Single' && c.ShowNextLine);
    applyColors();
    shown = -2;
  }

  // 主题配色 → 色板（非「随皮肤」时）→ 自定义颜色；取色融合时光晕取壁纸主色。
  function applyColors() {
    var t = (THEMES[c.Theme] || THEMES.Ice).slice();
    var p = c.Palette && c.Palette !== 'Skin' ? PALETTES[c.Palette] : null;
    if (p) for (var i = 0; i < 3; i++) if (p[i]) t[i] = p[i];
    if (c.UseCustomColors) {
      if (HEX.test(c.CustomOnColor)) t[0] = t[1] = c.CustomOnColor;
      if (c.UseGradientColor && HEX.test(c.CustomOnEndColor)) t[1] = c.CustomOnEndColor;
      if (HEX.test(c.CustomGlowColor)) t[2] = c.CustomGlowColor;
    }
    var adapt = c.WallpaperAdaptMode && c.WallpaperAdaptMode !== 'Off' && backdrop;
    toggle('tone-light', adapt && backdrop.tone === 'light');
    if (adapt && backdrop.dom && !c.UseCustomColors) t[2] = 'rgb(' + backdrop.dom + ')';
    root.setProperty('--shadow-rgb', adapt && backdrop.shadow ? backdrop.shadow : '14, 34, 64');
    root.setProperty('--on', t[0]);
    root.setProperty('--on-end', c.UseGradientColor || !c.UseCustomColors ? t[1] : t[0]);
    root.setProperty('--glow', t[2]);
    root.setProperty('--off', 'rgba(' + hexToRgb(HEX.test(t[1]) ? t[1] : '#cfeaff') + ',' + (c.UnsungOpacity > 0.05 ? c.UnsungOpacity : 0.54) + ')');
  }

  function position() { return clock.pos + (clock.playing ? (performance.now() - clock.at) / 1000 : 0); }

  function currentIndex(pos) {
    var idx = -1;
    for (var i = 0; i < lines.length && lines[i].Start <= pos; i++) idx = i;
    return idx;
  }

  function fill(el, line, words) {
    var text = el.querySelector('.text');
    text.textContent = '';
    if (!line) { el.querySelector('.trans').textContent = el.querySelector('.romaji').textContent = ''; return; }
    if (words) {
      var ws = line.Words && line.Words.length ? line.Words : [{ Start: line.Start, Duration: line.Duration, Text: line.Text }];
      ws.forEach(function (w) {
        var s = document.createElement('span');
        s.className = 'w';
        s.textContent = w.Text;
        s.dataset.start = w.Start;
        s.dataset.dur = Math.max(0.05, w.Duration);
        text.appendChild(s);
      });
    } else text.textContent = line.Text;
    el.querySelector('.trans').textContent = line.Translation || '';
    el.querySelector('.romaji').textContent = line.Romaji || '';
  }

  // 逐字扫光：每个字按自己的时间从 0% 填到 100%。
  function sweep(pos) {
    var spans = document.querySelectorAll('.line.current .w');
    for (var i = 0; i < spans.length; i++) {
      var s = spans[i], start = +s.dataset.start, dur = +s.dataset.dur;
      var f = Math.max(0, Math.min(1, (pos - start) / dur));
      s.style.setProperty('--p', (f * 100).toFixed(1) + '%');
      s.classList.toggle('active', f > 0 && f < 1);
    }
  }

  function frame() {
    var pos = position(), idx = currentIndex(pos);
    if (idx !== shown) {
      shown = idx;
      var cur = $('.line.current');
      fill($('.line.prev'), lines[idx - 1], false);
      fill(cur, idx >= 0 ? lines[idx] : null, true);
      fill($('.line.next'), lines[idx + 1] || (idx < 0 ? lines[0] : null), false);
      cur.classList.remove('enter');
      void cur.offsetWidth;
      cur.classList.add('enter');
    }
    sweep(pos);
    root.setProperty('--pulse', c.EnableAudioReactive ? (1 + Math.min(1, level) * 0.06).toFixed(3) : 1);
    requestAnimationFrame(frame);
  }

  var timers = {};
  function flash(id, ms) {
    var el = document.getElementById(id);
    el.classList.add('show');
    clearTimeout(timers[id]);
    timers[id] = setTimeout(function () { el.classList.remove('show'); }, ms);
  }

  function handle(m) {
    switch (m.type) {
      case 'config': applyConfig(m.config); break;
      case 'lyrics':
        lines = m.lines || [];
        meta = { title: m.title, artist: m.artist };
        $('#meta').textContent = meta.title ? meta.title + (meta.artist ? ' · ' + meta.artist : '') + (m.source ? '  [' + m.source + ']' : '') : '';
        shown = -2;
        break;
      case 'clock': clock = { pos: m.position, at: performance.now(), playing: m.playing }; break;
      case 'backdrop': backdrop = { tone: m.tone, luma: m.luma, dom: m.dom, shadow: m.shadow }; applyColors(); break;
      case 'audio': level = m.level; break;
      case 'guide': flash('guide', m.ms || 1200); break;
      case 'notice': $('#notice').textContent = m.text; flash('notice', 1800); break;
    }
  }

  if (host) host.addEventListener('message', function (e) { handle(e.data); });
  document.addEventListener('mousedown', function (e) { if (e.button === 0 && e.detail === 1) send({ type: 'drag' }); });
  document.addEventListener('dblclick', function () { send({ type: 'dblclick' }); });
  document.addEventListener('wheel', function (e) { send({ type: 'wheel', delta: e.deltaY < 0 ? 1 : -1 }); e.preventDefault(); }, { passive: false });

  // 飘雪粒子：颜色跟随光晕色。
  var canvas = document.getElementById('snow'), ctx = canvas.getContext('2d'), flakes = [];
  for (var i = 0; i < 60; i++) flakes.push({ x: Math.random(), y: Math.random(), r: 0.6 + Math.random() * 1.8, v: 0.0006 + Math.random() * 0.0014 });
  function snow() {
    if (c.EnableParticles) {
      canvas.width = innerWidth; canvas.height = innerHeight;
      ctx.fillStyle = getComputedStyle(document.documentElement).getPropertyValue('--glow') || '#fff';
      ctx.globalAlpha = 0.7;
      flakes.forEach(function (f) {
        f.y += f.v; f.x += Math.sin(f.y * 12) * 0.0004;
        if (f.y > 1) { f.y = 0; f.x = Math.random(); }
        ctx.beginPath(); ctx.arc(f.x * canvas.width, f.y * canvas.height, f.r, 0, 6.283); ctx.fill();
      });
    }
    requestAnimationFrame(snow);
  }
  requestAnimationFrame(frame);
  requestAnimationFrame(snow);
})();
