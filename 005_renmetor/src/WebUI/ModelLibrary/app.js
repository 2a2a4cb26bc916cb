// Model library page: speaks the {action, payload} messages of ModelLibraryWebForm.
(function () {
  var T = {
    en: { chooseRoot: 'Library folder...', all: 'All models', byName: 'By name', byDate: 'By date', grid: 'Grid', list: 'List',
          multi: 'Place several', scanning: 'Scanning', noRoot: 'Choose a library folder.', openFolder: 'Open folder', sent: 'Placing in Rhino: ' },
    zh: { chooseRoot: '模型库目录...', all: '全部模型', byName: '按名称', byDate: '按日期', grid: '网格', list: '列表',
          multi: '连续放置', scanning: '正在扫描', noRoot: '请选择模型库目录。', openFolder: '打开文件夹', sent: '正在 Rhino 中放置: ' }
  };
  var state = { root: '', viewMode: 'grid', sortMode: 'name', recentRoots: [], theme: 'System', folder: '', lang: 'en' };
  var $ = function (id) { return document.getElementById(id); };

  function post(action, payload) { window.chrome.webview.postMessage({ action: action, payload: payload || {} }); }
  function t(key) { return (T[state.lang] || T.en)[key] || key; }
  function status(text) { $('status').textContent = text || ''; }
  function el(tag, cls, text) { var e = document.createElement(tag); if (cls) e.className = cls; if (text != null) e.textContent = text; return e; }

  function setLanguage(lang) {
    state.lang = (lang || '').toLowerCase().indexOf('zh') === 0 ? 'zh' : 'en';
    document.querySelectorAll('[data-t]').forEach(function (e) { e.textContent = t(e.getAttribute('data-t')); });
  }

  function saveConfig() {
    post('configSave', { lastRoot: state.root, viewMode: state.viewMode, sortMode: state.sortMode, recentRoots: state.recentRoots, theme: state.theme });
  }

  function showControls() {
    document.body.setAttribute('data-theme', state.theme);
    $('theme').value = state.theme; $('sort').value = state.sortMode; $('view').value = state.viewMode;
    $('content').className = 'content ' + state.viewMode;
    var recent = $('recent'); recent.innerHTML = '';
    state.recentRoots.forEach(function (r) { var o = el('option', null, r); o.value = r; recent.appendChild(o); });
    recent.value = state.root;
  }

  function openRoot(root) {
    state.root = root; state.folder = '';
    state.recentRoots = [root].concat(state.recentRoots.filter(function (r) { return r !== root; })).slice(0, 10);
    showControls(); saveConfig();
    post('listFolderTree', { root: root });
    post('listFilesByFolder', { root: root });
  }

  function openFolder(path) {
    state.folder = path; state.pendingFolders = []; state.listed = '';
    document.querySelectorAll('#tree .link').forEach(function (e) { e.classList.toggle('active', e.title === path); });
    post('listFolders', { path: path });
    post('listFiles', { path: path });
  }

  function sorted(files) {
    return files.slice().sort(state.sortMode === 'modified'
      ? function (a, b) { return a.modified < b.modified ? 1 : a.modified > b.modified ? -1 : 0; }
      : function (a, b) { return a.name.toLowerCase().localeCompare(b.name.toLowerCase()); });
  }

  // groups: [{ name, path, files: [{ name, path, modified }] }]
  function renderGroups(groups, subfolders) {
    state.groups = groups; state.subfolders = subfolders || [];
    var content = $('content'); content.innerHTML = '';
    if (state.subfolders.length) {
      var bar = el('div', 'bar');
      state.subfolders.forEach(function (f) { var b = el('button', null, f.name); b.onclick = function () { openFolder(f.path); }; bar.appendChild(b); });
      content.appendChild(bar);
    }
    groups.forEach(function (g) {
      var box = el('div', 'group'); box.appendChild(el('h3', null, g.name));
      var files = el('div', 'files');
      sorted(g.files).forEach(function (f) { files.appendChild(card(f, g.path)); });
      box.appendChild(files); content.appendChild(box);
    });
  }

  function card(f, folder) {
    var c = el('div', 'card'); c.title = f.path;
    var img = el('img'); img.setAttribute('data-path', f.path); c.appendChild(img);
    c.appendChild(el('div', 'name', f.name));
    var meta = el('div', 'meta'); meta.appendChild(el('span', null, f.modified));
    var open = el('span', 'link', '\uD83D\uDCC2'); open.title = t('openFolder');
    open.onclick = function (e) { e.stopPropagation(); post('openFolder', { path: f.path }); };
    meta.appendChild(open); c.appendChild(meta);
    c.onclick = function () {
      status(t('sent') + f.name);
      post($('multi').checked ? 'importMultiple' : 'import', { path: f.path, root: state.root || folder });
    };
    post('thumbnail', { path: f.path });
    return c;
  }

  // tree: [{ Name, Path, Children }]
  function renderTree(nodes, parent) {
    var ul = el('ul');
    nodes.forEach(function (n) {
      var li = el('li'), a = el('div', 'link', n.Name); a.title = n.Path;
      a.onclick = function () { openFolder(n.Path); };
      li.appendChild(a);
      if (n.Children && n.Children.length) renderTree(n.Children, li);
      ul.appendChild(li);
    });
    parent.appendChild(ul);
  }

  var handlers = {
    configLoad: function (p) {
      state.viewMode = p.viewMode || 'grid'; state.sortMode = p.sortMode || 'name';
      state.recentRoots = p.recentRoots || []; state.theme = p.theme || 'System';
      setLanguage(p.language || document.documentElement.lang);
      showControls();
      if (p.lastRoot) openRoot(p.lastRoot); else status(t('noRoot'));
    },
    selectFolder: function (p) { if (p.path) openRoot(p.path); },
    listFolderTree: function (p) { if (p.root !== state.root) return; $('tree').innerHTML = ''; renderTree(p.tree || [], $('tree')); },
    listFilesByFolderProgress: function (p) {
      if (p.root !== state.root) return;
      status(p.current >= p.total ? '' : t('scanning') + ' ' + p.current + '/' + p.total + ': ' + p.currentPath);
    },
    listFilesByFolder: function (p) {
      if (p.root !== state.root || state.folder) return;
      renderGroups((p.groups || []).map(function (g) {
        return { name: g.name, path: g.path, files: (g.files || []).map(function (f) { return { name: f.Name, path: f.Path, modified: f.Modified }; }) };
      }));
    },
    listFolders: function (p) { if (p.path === state.folder) { state.pendingFolders = p.folders || []; if (state.groups && state.listed === p.path) renderGroups(state.groups, state.pendingFolders); } },
    listFiles: function (p) {
      if (p.path !== state.folder) return;
      state.listed = p.path;
      renderGroups([{ name: p.path, path: p.path, files: p.files || [] }], state.pendingFolders);
    },
    thumbnail: function (p) {
      document.querySelectorAll('img[data-path]').forEach(function (img) {
        if (img.getAttribute('data-path') === p.path && p.data) img.src = 'data:image/png;base64,' + p.data;
      });
    },
    import: function (p) { if (p.message) status(p.message); },
    importMultiple: function (p) { if (p.message) status(p.message); },
    openFolder: function (p) { if (p.message) status(p.message); },
    configSave: function (p) { if (p.message) status(p.message); },
    error: function (p) { status(p.message); }
  };

  window.chrome.webview.addEventListener('message', function (e) {
    var msg = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
    var h = msg && handlers[msg.action];
    if (h) h(msg.payload || {});
  });

  $('btnRoot').onclick = function () { post('selectFolder'); };
  $('btnAll').onclick = function () { if (state.root) openRoot(state.root); else status(t('noRoot')); };
  $('recent').onchange = function () { openRoot(this.value); };
  $('sort').onchange = function () { state.sortMode = this.value; saveConfig(); if (state.groups) renderGroups(state.groups, state.subfolders); };
  $('view').onchange = function () { state.viewMode = this.value; showControls(); saveConfig(); };
  $('theme').onchange = function () { state.theme = this.value; showControls(); saveConfig(); };

  setLanguage(document.documentElement.lang);
  post('configLoad');
})();
