// The launcher page. Everything it shows comes from the host's state messages, and everything it
// does is a command posted to the host: {id, command, args}, answered by {type:"reply", id, result,
// error}. No framework, no build step, no network.
(function () {
    'use strict';

    var PAGES = ['play', 'clients', 'notes', 'accounts', 'content', 'publisher', 'settings'];
    var SECTIONS = ['client', 'exe', 'patch', 'controlpanel', 'graphics', 'launcher', 'addons', 'renderer'];
    // The block reason the host records for a client state that cannot launch.
    var BLOCKS = { unchecked: 'verify', checking: 'verify', running: 'running', missing: 'missing', blocked: 'unavailable', update: 'update', updating: 'update', error: 'status' };
    var OVERVIEWS = { reliabilityReports: 'Reliability', actionStatsReports: 'Usage', sharedReports: 'Shared', deliveryReports: 'Delivery', signInReports: 'Sign-ins', journeyReports: 'Journey', releaseReports: 'Releases' };
    var bridge = window.chrome && window.chrome.webview;
    var S = null;                 // the last state the host sent
    var page = 'accounts';        // the page on screen
    var seenScreenPage = null;    // the host's page at the last state, to follow its changes
    var wasSignedIn = false;
    var nextId = 0;
    var pending = {};
    var local = { configId: null, formClient: null, content: null, offer: null, form: null, reconnect: null, removal: null, storage: null, confirm: {}, ticket: 0, slots: [] };

    function $(selector, root) { return (root || document).querySelector(selector); }
    function $$(selector, root) { return Array.prototype.slice.call((root || document).querySelectorAll(selector)); }

    // h('button', {text:'x', data:{a:1}, on:{click:f}}, child...) builds one element.
    function h(tag, props) {
        var el = document.createElement(tag);
        props = props || {};
        Object.keys(props).forEach(function (key) {
            var value = props[key];
            if (value === undefined || value === null || value === false) return;
            if (key === 'text') el.textContent = value;
            else if (key === 'class') el.className = value;
            else if (key === 'data') Object.keys(value).forEach(function (name) { if (value[name] !== undefined && value[name] !== null) el.setAttribute('data-' + name, value[name]); });
            else if (key === 'on') Object.keys(value).forEach(function (name) { el.addEventListener(name, value[name]); });
            else if (key in el && typeof value !== 'string') el[key] = value;
            else el.setAttribute(key, value === true ? '' : value);
        });
        for (var i = 2; i < arguments.length; i++) append(el, arguments[i]);
        return el;
    }
    function append(el, child) {
        if (child === undefined || child === null || child === false) return;
        if (Array.isArray(child)) child.forEach(function (c) { append(el, c); });
        else el.appendChild(typeof child === 'object' ? child : document.createTextNode(String(child)));
    }
    // Rebuilds a region only when its data changed, so a press on a button is not lost to a
    // progress push that would replace the button under the pointer.
    function fill(el, data, build) {
        var key = JSON.stringify(data === undefined ? null : data);
        if (!el || el._key === key) return;
        el._key = key;
        el.replaceChildren();
        append(el, build(data));
    }

    // --- bridge -------------------------------------------------------------------------------
    function send(command, args) {
        var id = 'ui-' + (++nextId) + '-' + Date.now().toString(36);
        return new Promise(function (resolve) {
            pending[id] = resolve;
            if (!bridge) { delete pending[id]; resolve({ error: 'The launcher host is not available.' }); return; }
            bridge.postMessage({ id: id, command: command, args: args || {} });
        });
    }
    // Posts a command with the expansion on screen added, shows its error, and writes a result
    // that carries data into the page's output area. Resolves to the reply.
    function act(command, args, out) {
        args = Object.assign(S && S.screenExpansion ? { expansion: S.screenExpansion } : {}, args || {});
        return send(command, args).then(function (reply) {
            if (reply.error) showError(reply.error);
            var target = typeof out === 'string' ? $('[data-out="' + out + '"]') : out;
            if (target && (reply.error || (reply.result !== null && reply.result !== undefined && typeof reply.result !== 'boolean')))
                target.textContent = reply.error ? command + ': ' + reply.error : command + ': ' + JSON.stringify(reply.result, null, 2);
            return reply;
        });
    }
    // A button that posts one command; args may be a function read at click time.
    function btn(label, command, args, opts) {
        opts = opts || {};
        return h('button', {
            type: 'button', text: label, disabled: !!opts.disabled, data: opts.data, title: opts.title,
            on: { click: function () { var a = typeof args === 'function' ? args() : args; if (a !== false) act(command, a, opts.out).then(function (r) { if (opts.then) opts.then(r); }); } }
        });
    }
    function showError(text) {
        $('[data-error-text]').textContent = text;
        $('[data-error]').hidden = false;
    }
    function field(form, name) { return form.elements[name]; }
    function value(form, name) { return field(form, name).value.trim(); }
    function uuid() {
        var b = new Uint8Array(16); crypto.getRandomValues(b);
        b[6] = (b[6] & 15) | 64; b[8] = (b[8] & 63) | 128;
        var x = Array.prototype.map.call(b, function (n) { return (n + 256).toString(16).slice(1); }).join('');
        return x.slice(0, 8) + '-' + x.slice(8, 12) + '-' + x.slice(12, 16) + '-' + x.slice(16, 20) + '-' + x.slice(20);
    }
    function meter(percent, text) {
        return h('div', { class: 'ml-meter' }, h('progress', { max: 100, value: percent == null ? undefined : percent }), ' ', text || '', percent == null ? '' : ' ' + percent + '%');
    }
    function json(data) { return h('pre', { class: 'ml-json', text: JSON.stringify(data, null, 2) }); }

    // --- state ----------------------------------------------------------------------------------
    function clients() {
        return S ? S.clients.filter(function (c) { return (c.expansion || 'vanilla') === S.screenExpansion; }) : [];
    }
    function client(id) { return S ? S.clients.filter(function (c) { return c.id === id; })[0] : null; }
    function busy() { return !S || S.busy || S.launcherRestarting; }

    function showPage(name, post) {
        if (PAGES.indexOf(name) < 0) name = 'play';
        // Signed out, only the accounts page can be shown; the host refuses the rest anyway.
        if (!S || !S.signedIn) name = 'accounts';
        page = name;
        $$('[data-page]').forEach(function (section) { section.hidden = section.getAttribute('data-page') !== page; });
        $$('[data-nav]').forEach(function (b) { b.classList.toggle('ml-current', b.getAttribute('data-nav') === page); });
        if (post && S && S.signedIn) act('page', { page: page, expansion: S.screenExpansion });
        return page;
    }

    function render() {
        var signedIn = !!S.signedIn;
        var app = $('#norrimex-dark-clients');
        app.setAttribute('data-sign-in', signedIn ? 'done' : 'required');
        app.classList.toggle('ml-reduce-motion', !!(S.preferences && S.preferences.reduceMotion));
        $('.ml-nav').inert = !signedIn;
        $('[data-nav=publisher]').hidden = !(S.canPublish || S.publisherAccessRetry);
        $('[data-unread]').hidden = !S.unread;
        // The page follows the host's page when that changes, and when sign-in completes.
        if (S.screenPage !== seenScreenPage || signedIn !== wasSignedIn) { seenScreenPage = S.screenPage; showPage(S.screenPage, false); }
        wasSignedIn = signedIn;
        renderChrome();
        renderBanners();
        renderPlay();
        renderClients();
        renderNotes();
        renderAccounts();
        renderContent();
        renderPublisher();
        renderSettings();
        if (local.configId) renderConfig();
    }

    function realmText(realm) {
        if (!realm) return '';
        if (realm.status === 'online') return realm.players == null ? 'Online' : realm.players + (realm.players === 1 ? ' player online' : ' players online');
        if (realm.status === 'offline') return 'Offline';
        return realm.id === 'wrath' ? 'Planned' : 'Status unknown';
    }

    function renderChrome() {
        var realms = S.realms || {};
        $$('[data-realm]').forEach(function (el) { el.textContent = realmText(realms[el.getAttribute('data-realm')]); });
        $$('[data-expansion]').forEach(function (b) { b.classList.toggle('ml-current', b.getAttribute('data-expansion') === S.screenExpansion); });
        var label = { vanilla: 'Vanilla', tbc: 'The Burning Crusade', wrath: 'Wrath' }[S.screenExpansion] || S.screenExpansion;
        $$('[data-expansion-label]').forEach(function (el) { el.textContent = label; });
        $('[data-status]').textContent = (S.status || '') + (S.total ? ' (' + S.completed + ' of ' + S.total + ')' : '');
        var bar = $('[data-progress]');
        bar.hidden = !S.busy;
        if (S.total) { bar.max = S.total; bar.value = S.completed; } else bar.removeAttribute('value');
        $('[data-footer-version]').textContent = S.hubUpdate ? S.hubUpdate.version || '' : '';
    }

    function renderBanners() {
        fill($('[data-banners]'), [S.libraryRecovery, S.libraryCanRecover, S.libraryCanRestorePrevious, S.showActionOffer, S.updateWarning, S.screenRecovered, S.launcherRestarting], function () {
            var out = [];
            if (S.libraryRecovery) {
                var reports = h('input', { type: 'checkbox', checked: true });
                out.push(h('div', { class: 'ml-notice' }, h('strong', { text: 'The client list could not be read. ' }), S.libraryRecovery, ' ',
                    S.libraryCanRecover ? [
                        h('label', {}, reports, ' Send crash reports'), ' ',
                        btn('Start a new list', 'recoverLibrary', function () { return { mode: 'new', sendCrashReports: reports.checked }; }),
                        S.libraryCanRestorePrevious ? btn('Use the previous list', 'recoverLibrary', function () { return { mode: 'previous', sendCrashReports: reports.checked }; }) : null,
                        btn('Restore a backup…', 'recoverLibrary', function () { return { mode: 'restore', sendCrashReports: reports.checked }; })
                    ] : ' Reopen the launcher to check it again.'));
            }
            if (S.showActionOffer) out.push(h('div', { class: 'ml-notice' }, 'Share anonymous usage statistics to help improve the launcher? ',
                btn('Share', 'actionStatsConsent', { enabled: true }), btn('No thanks', 'actionStatsConsent', { enabled: false })));
            if (S.updateWarning) out.push(h('div', { class: 'ml-notice', text: S.updateWarning }));
            if (S.launcherRestarting) out.push(h('div', { class: 'ml-notice', text: 'The launcher is updating and restarts in a moment.' }));
            return out;
        });
    }

    // --- play -----------------------------------------------------------------------------------
    function selectedIds() { return clients().filter(function (c) { return c.selected; }).map(function (c) { return c.id; }); }
    function canLaunch() {
        var chosen = clients().filter(function (c) { return c.selected; });
        return !busy() && chosen.length > 0 && chosen.every(function (c) { return c.canLaunch; });
    }

    function renderPlay() {
        var group = S.manualGroupStatus && S.manualGroupStatus[S.screenExpansion];
        $('[data-group-status]').textContent = [group ? (typeof group === 'string' ? group : JSON.stringify(group)) : '', S.clientCheck ? 'Checking clients…' : ''].join(' ').trim();
        var op = S.clientOperation;
        fill($('[data-play-clients]'), [clients(), op, busy()], function () {
            var list = clients();
            if (!list.length) return h('p', { text: 'No clients for this expansion yet. Add one in Clients.' });
            return list.map(function (c) {
                var running = op && op.clientId === c.id;
                return h('div', { class: 'ml-card ml-client ml-state-' + c.state },
                    h('label', {}, h('input', { type: 'checkbox', checked: !!c.selected, data: { 'select-id': c.id }, on: { change: function (e) { act('select', { id: c.id, selected: e.target.checked }, 'play'); } } }), ' ', h('strong', { text: c.name })),
                    h('span', { class: 'ml-small', text: ' ' + c.state + ' — ' + (c.detail || '') }),
                    c.verificationPhase ? meter(c.verificationProgress, c.verificationPhase) : null,
                    h('div', { class: 'ml-row' },
                        h('button', { type: 'button', text: 'Configure', data: { 'config-id': c.id }, on: { click: function () { openConfig(c.id); } } }),
                        btn('Check', 'check', { id: c.id }, { disabled: busy() }),
                        (c.updateAvailable || c.configurationPending || c.repairAvailable) ? btn('Update', 'update', { id: c.id }, { disabled: busy() }) : null,
                        running && !op.cancelling ? btn('Stop', 'cancelClientOperation', { id: c.id, operationId: op.operationId }) : null,
                        running && op.cancelling ? 'Stopping…' : null));
            });
        });
        $('[data-launch]').disabled = !canLaunch();
        fill($('[data-play-actions]'), [busy(), !!op, S.screenExpansion], function () {
            return [btn('Check all', 'check', {}, { disabled: busy() }),
                btn('Update selected', 'update', {}, { disabled: busy() }),
                btn('Required updates only', 'update', { requiredOnly: true }, { disabled: busy() }),
                btn('Update all required', 'updateAllRequired', {}, { disabled: busy() }),
                op ? btn('Stop all', 'cancelClients', {}) : null];
        });
        renderProfiles();
    }

    function expansionProfiles() { return (S.profiles || []).filter(function (p) { return (p.expansion || 'vanilla') === S.screenExpansion; }); }
    function renderProfiles() {
        var selected = S.selectedProfiles ? S.selectedProfiles[S.screenExpansion] : S.selectedProfileId;
        fill($('[data-profiles]'), [expansionProfiles(), selected, S.profileLoadError, S.profileCanRestore, busy(), S.tbcProfileRealmAvailable, S.screenExpansion], function () {
            var out = [];
            if (S.profileLoadError) out.push(h('p', { class: 'ml-notice' }, S.profileLoadError, ' ', S.profileCanRestore ? btn('Restore saved profiles', 'profileRestore', {}, { out: 'play' }) : null));
            if (S.screenExpansion === 'tbc' && !S.tbcProfileRealmAvailable) out.push(h('p', { class: 'ml-small', text: 'The Burning Crusade realm is not available to profiles yet.' }));
            var name = 'profile-' + S.screenExpansion;
            out.push(h('label', {}, h('input', { type: 'radio', name: name, checked: !selected, on: { change: function () { act('profileSelect', { id: '' }, 'play'); } } }), ' No profile: launch the selected clients'));
            expansionProfiles().forEach(function (p) {
                out.push(h('div', { class: 'ml-card' },
                    h('label', {}, h('input', { type: 'radio', name: name, checked: selected === p.id, on: { change: function () { act('profileSelect', { id: p.id }, 'play'); } } }), ' ', h('strong', { text: p.name }), ' (' + (p.slots || []).length + ' slots)'),
                    h('div', { class: 'ml-row' },
                        btn('Launch', 'profileLaunch', { id: p.id }, { disabled: busy(), out: 'play' }),
                        btn('Update', 'profileUpdate', { id: p.id }, { disabled: busy() }),
                        btn('Required only', 'profileUpdate', { id: p.id, requiredOnly: true }, { disabled: busy() }),
                        btn('Inspect', 'profileInspect', { id: p.id }, { disabled: busy(), out: 'play' }),
                        h('button', { type: 'button', text: 'Edit', on: { click: function () { editProfile(p); } } }),
                        btn('Remove', 'profileRemove', { id: p.id }, { disabled: busy() }))));
            });
            return out;
        });
        fill($('[data-profile-slots]'), [local.slots, clients().map(function (c) { return [c.id, c.name]; }), S.accounts], function () {
            return local.slots.map(function (slot, index) {
                var account = (S.accounts || []).filter(function (a) { return a.id === slot.accountId; })[0];
                function pick(list, current, key, label) {
                    return h('select', { on: { change: function (e) { slot[key] = key === 'clientId' ? e.target.value : Number(e.target.value); render(); } } },
                        h('option', { value: key === 'clientId' ? '' : '0', text: label }),
                        list.map(function (item) { return h('option', { value: String(item[0]), text: item[1], selected: String(item[0]) === String(current) }); }));
                }
                return h('div', { class: 'ml-row' }, 'Slot ' + (index + 1) + ' ',
                    pick(clients().map(function (c) { return [c.id, c.name]; }), slot.clientId, 'clientId', 'Client'),
                    pick((S.accounts || []).map(function (a) { return [a.id, a.label || a.username]; }), slot.accountId, 'accountId', 'Account'),
                    pick(account ? account.characters.map(function (ch) { return [ch.guid, ch.name]; }) : [], slot.characterGuid, 'characterGuid', 'Character'),
                    h('button', { type: 'button', text: 'Remove slot', on: { click: function () { local.slots.splice(index, 1); render(); } } }));
            });
        });
    }
    function editProfile(p) {
        var form = $('[data-profile-form]');
        field(form, 'profileId').value = p ? p.id : '';
        field(form, 'profileName').value = p ? p.name : '';
        local.slots = p ? (p.slots || []).map(function (s) { return { clientId: s.clientId, accountId: s.accountId, characterGuid: s.characterGuid }; }) : [];
        render();
    }

    // The configuration dialog checks the client's required files as it opens.
    function openConfig(id) {
        if (!S || !S.signedIn) return;
        local.configId = id;
        $('[data-out=config]').textContent = '';
        renderConfig();
        var dialog = $('.ml-config-dialog');
        if (!dialog.open) dialog.showModal();
        act('check', { id: id }, 'config');
    }
    function renderConfig() {
        var c = client(local.configId);
        var tweaks = S.tweakOptions || [];
        fill($('[data-config]'), [c, S.updateSource, S.websiteEnvironment, busy(), tweaks, S.clientOperation], function () {
            if (!c) return h('p', { text: 'This client is no longer registered.' });
            var source = S.updateSource === 'local-preview' ? 'Update source: local ' + ({ vanilla: 'Vanilla', tbc: 'The Burning Crusade' }[c.expansion] || c.expansion) + ' client (' + S.websiteEnvironment + ').' : 'Update source: signed server release.';
            var chosen = c.optionalTweaks || c.appliedTweaks || [];
            var out = [h('h3', { text: c.name }), h('p', { text: c.state + ' — ' + (c.detail || '') }),
                c.verificationPhase ? meter(c.verificationProgress, c.verificationPhase) : null,
                h('ul', {}, (c.requirements || []).map(function (r) {
                    return h('li', { class: 'ml-requirement ml-state-' + r.status }, h('strong', { text: r.label }), ' ', h('code', { text: r.path }), ' — ' + r.status + ': ' + (r.detail || ''));
                })),
                h('p', { class: 'ml-small', data: { 'config-update-source': '' }, text: source }),
                h('div', { class: 'ml-row' },
                    h('button', { type: 'button', text: 'Check again', disabled: busy(), data: { 'recheck-client': c.id }, on: { click: function () { act('check', { id: c.id }, 'config'); } } }),
                    btn('Update', 'update', { id: c.id }, { disabled: busy(), out: 'config' }))];
            if (c.configurationError) out.push(h('p', { class: 'ml-notice', text: c.configurationError }));
            // Optional customization is offered only once the required files are verified.
            if (c.canLaunch) {
                out.push(h('h4', { text: 'Game options' }), c.tweaksAvailable ? null : h('p', { class: 'ml-small', text: c.tweakReason }));
                tweaks.forEach(function (t) {
                    out.push(h('label', { class: 'ml-option' }, h('input', {
                        type: 'checkbox', checked: chosen.indexOf(t.id) >= 0, disabled: !c.tweaksAvailable || busy(),
                        data: { 'content-option-kind': 'executable', 'content-option': t.id },
                        on: { change: function (e) { act('contentOption', { id: c.id, kind: 'executable', option: t.id, install: e.target.checked }, 'config'); } }
                    }), ' ' + t.label + ' ', h('span', { class: 'ml-small', text: t.description })));
                });
                if (tweaks.length) out.push(btn('Save these options together', 'clientConfiguration', function () {
                    return { id: c.id, tweaks: $$('.ml-config-dialog [data-content-option-kind=executable]').filter(function (i) { return i.checked; }).map(function (i) { return i.getAttribute('data-content-option'); }) };
                }, { disabled: !c.tweaksAvailable || busy(), out: 'config' }));
                out.push(h('label', { class: 'ml-option' }, h('input', {
                    type: 'checkbox', checked: !!(c.autoLogin == null ? c.autoLoginEnabled : c.autoLogin), disabled: !c.autoLoginAvailable || busy(),
                    data: { 'content-option-kind': 'login' }, on: { change: function (e) { act('clientAutoLogin', { id: c.id, enabled: e.target.checked }, 'config'); } }
                }), ' Auto-login ', h('span', { class: 'ml-small', text: c.autoLoginAvailable ? '' : c.autoLoginReason || '' })));
                if (c.configurationPending) out.push(h('p', { class: 'ml-small', text: 'Choices saved. Select Update to apply them.' }));
            }
            return out;
        });
    }

    // --- clients --------------------------------------------------------------------------------
    function openForm(selector, id) {
        $$('[data-settings-form],[data-duplicate-form],[data-setup-form],[data-reconnect-form],[data-remove-panel]').forEach(function (f) { f.hidden = true; });
        local.formClient = id;
        var form = $(selector);
        form.hidden = false;
        return form;
    }
    function renderClients() {
        var list = clients();
        fill($('[data-client-list]'), [list.map(function (c) { return [c.id, c.name, c.folder, c.account, c.character, c.state, c.desktopPreview]; }), busy()], function () {
            if (!list.length) return h('p', { text: 'No clients registered for this expansion.' });
            return list.map(function (c, index) {
                return h('div', { class: 'ml-card', data: { 'client-id': c.id } },
                    h('strong', { text: c.name }), ' ', h('span', { class: 'ml-small', text: c.folder }),
                    c.account || c.character ? h('div', { class: 'ml-small', text: [c.account, c.character].filter(Boolean).join(' · ') }) : null,
                    h('div', { class: 'ml-row' },
                        btn('↑', 'moveClient', { id: c.id, target: index > 0 ? list[index - 1].id : null, after: false }, { disabled: index === 0 || busy(), data: { 'client-move': c.id, direction: 'up' }, title: 'Move up' }),
                        btn('↓', 'moveClient', { id: c.id, target: index < list.length - 1 ? list[index + 1].id : null, after: true }, { disabled: index === list.length - 1 || busy(), data: { 'client-move': c.id, direction: 'down' }, title: 'Move down' }),
                        h('button', { type: 'button', text: 'Edit', data: { settings: c.id }, on: { click: function () {
                            var form = openForm('[data-settings-form]', c.id);
                            field(form, 'settingsName').value = c.name; field(form, 'settingsAccount').value = c.account || ''; field(form, 'settingsCharacter').value = c.character || '';
                        } } }),
                        h('button', { type: 'button', text: 'Duplicate', disabled: busy(), on: { click: function () {
                            var form = openForm('[data-duplicate-form]', c.id);
                            field(form, 'duplicateName').value = c.name + ' copy';
                            act('duplicateDestination', { id: c.id }, 'clients').then(function (r) { if (typeof r.result === 'string') field(form, 'duplicateDestination').value = r.result; });
                        } } }),
                        h('button', { type: 'button', text: 'Copy setup', disabled: busy(), on: { click: function () { openSetup(c); } } }),
                        h('button', { type: 'button', text: 'Reconnect', disabled: busy(), on: { click: function () {
                            local.reconnect = null; $('[data-reconnect-apply]').disabled = true;
                            field(openForm('[data-reconnect-form]', c.id), 'reconnectFolder').value = '';
                        } } }),
                        h('button', { type: 'button', text: 'Remove', disabled: busy(), data: { remove: c.id }, on: { click: function () { removeClient(c); } } })));
            });
        });
        renderDiscovery();
        fill($('[data-download-offer]'), local.offer, function (offer) {
            if (!offer) return h('p', { class: 'ml-small', text: 'Checking what is available…' });
            return h('p', {}, 'Download ' + offer.downloadSize + ', installed ' + offer.installedSize + (offer.savedSize ? ', already saved ' + offer.savedSize + ', remaining ' + offer.remainingSize : '') + '.');
        });
        var d = S.download;
        fill($('[data-download-progress]'), d, function () {
            return d ? [meter(d.percent, d.phase), d.cancelling ? 'Cancelling…' : btn('Cancel download', 'cancelDownload', { operationId: d.operationId, expansion: d.expansion })] : null;
        });
        var dup = S.duplicate;
        fill($('[data-duplicate-progress]'), dup, function () {
            return dup ? [meter(dup.percent, dup.phase), dup.cancelling ? 'Cancelling…' : btn('Cancel copy', 'cancelDuplicate', { operationId: dup.operationId, id: dup.clientId, expansion: dup.expansion })] : null;
        });
        fill($('[data-setup-progress]'), [S.setupCopy, S.completed, S.total], function () {
            return S.setupCopy ? meter(S.setupCopy.percent, S.setupCopy.phase + (S.total ? ' (' + S.completed + ' of ' + S.total + ')' : '')) : null;
        });
        fill($('[data-storage-list]'), [local.storage, busy()], function () {
            if (!local.storage) return null;
            if (!local.storage.length) return h('p', { text: 'Nothing stored.' });
            return local.storage.map(function (item) {
                return h('div', { class: 'ml-card' }, h('strong', { text: item.label }), ' ' + (item.kind || '') + ' · ' + Math.round((item.bytes || 0) / 1048576) + ' MB ' + (item.when || ''),
                    h('div', { class: 'ml-small', text: [item.folder, item.note].filter(Boolean).join(' — ') }),
                    item.canAdd ? btn('Add to clients', 'storageAdd', { id: item.id }, { disabled: busy(), then: storageResult }) : null,
                    // Resuming posts the command the item names, with the rest of its resume as the args, then reads the list again.
                    item.canResume ? btn('Resume', item.resume.command, function () { var a = Object.assign({}, item.resume); delete a.command; return a; }, { disabled: busy(), out: 'clients', then: function () { act('storageList', {}, null).then(storageResult); } }) : null,
                    item.canRemove ? btn('Remove', 'storageRemove', { id: item.id }, { disabled: busy(), then: storageResult }) : null);
            });
        });
    }
    function storageResult(reply) { if (Array.isArray(reply.result)) { local.storage = reply.result; render(); } }

    function renderDiscovery() {
        var d = S.discovery || {};
        fill($('[data-discovery]'), [d, S.screenExpansion], function () {
            return [h('p', { class: 'ml-small', text: (d.status || '') + (d.scanned ? ' ' + d.scanned + ' folders searched.' : '') }),
                d.running ? meter(null, 'Searching…') : null,
                (d.results || []).map(function (found) {
                    return h('div', { class: 'ml-card' }, h('strong', { text: found.name }), ' ' + found.folder + ' ',
                        found.expansion === S.screenExpansion ? btn('Add', 'add', { folder: found.folder, name: found.name }, { out: 'clients' }) : '(' + found.expansion + ')');
                })];
        });
    }

    function removeClient(c) {
        act('removalImpact', { id: c.id }, null).then(function (r) {
            if (r.error) return;
            var impact = r.result;
            if (!impact.profiles.length) { act('remove', { id: c.id, acknowledge: impact.fingerprint }, 'clients'); return; }
            var panel = openForm('[data-remove-panel]', c.id);
            var replacement = h('select', {}, impact.replacements.map(function (o) { return h('option', { value: o.id, text: o.name }); }));
            panel.replaceChildren();
            append(panel, [h('h4', { text: 'Remove ' + c.name }), h('p', { text: 'Used by the profiles: ' + impact.profiles.join(', ') }),
                impact.replacements.length ? [h('label', {}, 'Use instead ', replacement), btn('Reassign profiles', 'reassignClient', function () { return { id: c.id, acknowledge: impact.fingerprint, replacement: replacement.value }; }, { out: 'clients' })] : null,
                btn('Remove anyway', 'remove', { id: c.id, acknowledge: impact.fingerprint }, { out: 'clients', then: function (res) { if (!res.error) panel.hidden = true; } }),
                h('button', { type: 'button', text: 'Cancel', on: { click: function () { panel.hidden = true; } } })]);
        });
    }

    function openSetup(c) {
        var form = openForm('[data-setup-form]', c.id);
        var targets = $('[data-setup-targets]');
        targets.replaceChildren();
        append(targets, clients().filter(function (o) { return o.id !== c.id; }).map(function (o) {
            return h('div', { class: 'ml-row' }, h('label', {}, h('input', { type: 'checkbox', data: { target: o.id } }), ' ' + o.name),
                h('input', { placeholder: 'Saved preferences destination (empty: skip)', data: { destination: o.id } }));
        }));
        if (!targets.children.length) append(targets, h('p', { text: 'Register another client of this expansion first.' }));
        form.hidden = false;
    }
    function setupArgs() {
        var form = $('[data-setup-form]');
        var ids = $$('[data-target]', form).filter(function (i) { return i.checked; }).map(function (i) { return i.getAttribute('data-target'); });
        var destinations = {};
        ids.forEach(function (id) { var v = $('[data-destination="' + id + '"]', form).value.trim(); destinations[id] = v || null; });
        return { id: local.formClient, targets: ids, preferences: value(form, 'setupPreferences') || null, executable: field(form, 'setupExecutable').checked, patch: field(form, 'setupPatch').checked, addons: field(form, 'setupAddons').checked, savedPreferences: field(form, 'setupSavedPreferences').checked, destinations: destinations };
    }

    // --- notes ----------------------------------------------------------------------------------
    function renderNotes() {
        $('[data-notes-status]').textContent = S.notesStatus || '';
        fill($('[data-notes]'), S.notes, function (notes) {
            var days = [];
            (notes || []).forEach(function (n) {
                var day = days.length && days[days.length - 1].date === n.date ? days[days.length - 1] : null;
                if (!day) { day = { date: n.date, notes: [] }; days.push(day); }
                day.notes.push(n);
            });
            if (!days.length) return h('p', { text: 'No patch notes yet.' });
            return days.map(function (day) {
                return h('article', { class: 'ml-card', data: { release: day.date } }, h('h3', { text: day.date }),
                    day.notes.map(function (n) {
                        return n.patch ? h('section', { class: 'ml-article-section' }, h('h4', { text: n.patch }), h('p', { text: n.body })) : h('p', { text: n.body });
                    }));
            });
        });
    }

    // --- accounts -------------------------------------------------------------------------------
    function renderAccounts() {
        var signedIn = !!S.signedIn;
        $('[data-connection-status]').textContent = S.connectionStatus || '';
        $('[data-connection-detail]').textContent = S.connectionDetail || '';
        $('[data-signed-out]').hidden = signedIn;
        fill($('[data-device]'), [S.device, S.authorizing], function () {
            if (!S.device && !S.authorizing) return null;
            return h('div', { class: 'ml-card ml-device' },
                S.device ? [h('p', { text: 'Approve this launcher on the website with the code:' }), h('p', { class: 'ml-code', data: { 'user-code': '' }, text: S.device.userCode }), btn('Open the approval page', 'openApproval', {})] : h('p', { text: 'Waiting for the website…' }),
                S.authorizing ? btn('Cancel', 'cancelConnect', {}) : null);
        });
        fill($('[data-recovery-support]'), [signedIn, S.recoveryDiagnostics, S.startupIssue], function () {
            if (signedIn || !(S.recoveryDiagnostics || S.startupIssue)) return null;
            return h('div', { class: 'ml-notice' }, 'The launcher ran into a problem while starting or signing in. ',
                btn('Review startup report', 'startupSupport', {}), btn('Copy diagnostics', 'copyDiagnostics', {}), btn('Save diagnostics…', 'exportDiagnostics', {}));
        });
        fill($('[data-accounts]'), [signedIn ? S.accounts : null, S.profilePasswordNotices, S.screenExpansion, busy()], function () {
            if (!signedIn) return null;
            var notice = S.profilePasswordNotices ? S.profilePasswordNotices[S.screenExpansion] : null;
            return [h('h3', { text: 'Game accounts' }), notice ? h('p', { class: 'ml-small', text: notice }) : null,
                (S.accounts || []).length ? S.accounts.map(function (a) {
                    var realms = Object.keys(a.expansions || {}).map(function (k) { return k + ': ' + a.expansions[k]; }).join(', ');
                    return h('div', { class: 'ml-card' }, h('strong', { text: a.label || a.username }), ' ' + (a.label ? '(' + a.username + ') ' : '') + realms,
                        h('div', { class: 'ml-small', text: (a.characters || []).map(function (ch) { return ch.name; }).join(', ') }),
                        S.screenExpansion !== 'wrath' ? btn('Saved password…', 'profilePassword', { accountId: a.id }, { disabled: busy(), out: 'accounts' }) : null);
                }) : h('p', { text: 'No game accounts are linked to this website account.' })];
        });
        fill($('[data-account-actions]'), [signedIn, S.connected, S.canManageWebsite, S.refreshingAccounts, S.signingOut], function () {
            return [S.connected || signedIn ? btn(S.refreshingAccounts ? 'Refreshing…' : 'Refresh', 'refreshAccounts', {}, { disabled: S.refreshingAccounts }) : null,
                signedIn && S.canManageWebsite ? btn('Manage account', 'openAccountsWebsite', {}) : null,
                signedIn ? btn('Open website', 'openWebsite', {}) : null,
                S.connected ? btn(S.signingOut ? 'Signing out…' : 'Sign out', 'disconnect', {}, { disabled: S.signingOut }) : null,
                S.connected ? btn('Forget on this computer', 'forgetConnection', {}, { disabled: S.signingOut }) : null];
        });
        $('[data-website]').textContent = (S.websiteAddress || '') + (S.websiteEnvironment === 'development' ? ' (development)' : '');
    }

    // --- content --------------------------------------------------------------------------------
    function contentId() { return $('[data-content-client]').value; }
    // Quiet, after a command ends: the command's own answer stays in the output area.
    function loadContent(skinsOnly, quiet) {
        var id = contentId();
        if (!id) return;
        act('clientContent', skinsOnly ? { id: id, skinsOnly: true } : { id: id }, quiet ? null : 'content').then(function (r) {
            if (r.error || !r.result) return;
            local.content = skinsOnly && local.content && local.content.id === r.result.id ? Object.assign({}, local.content, { skin: r.result.skin }) : r.result;
            var g = local.content.graphics;
            if (g && !skinsOnly) field($('[data-graphics-form]'), 'graphicsProfile').value = g.profile || '';
            render();
        });
    }
    function renderContent() {
        var select = $('[data-content-client]'), keep = select.value;
        fill(select, clients().map(function (c) { return [c.id, c.name]; }), function (list) {
            return list.map(function (c) { return h('option', { value: c[0], text: c[1], selected: c[0] === keep }); });
        });
        var a = S.addonOperation, r = S.rendererOperation;
        fill($('[data-content-progress]'), [a, r], function () {
            return [a ? meter(a.percent, 'Add-on ' + a.folder) : null,
                r ? meter(r.bytesTotal ? Math.round(100 * r.bytesDone / r.bytesTotal) : null, (r.phase || '') + (r.currentFile ? ' ' + r.currentFile : '')) : null];
        });
        var content = local.content && local.content.id === contentId() ? local.content : null;
        var withdrawn = content && (client(content.id) || {}).withdrawnGraphicsProfile;
        fill($('[data-content]'), [content, busy(), withdrawn], function () {
            if (!content) return h('p', { class: 'ml-small', text: 'Choose a client and show its content.' });
            var id = content.id, out = [];
            // Each command here reads the content again when it ends, so what is shown follows it.
            function opts(disabled) { return { disabled: busy() || !!disabled, out: 'content', then: function () { loadContent(false, true); } }; }
            out.push(h('h3', { text: 'Add-ons' }));
            (content.addons || []).forEach(function (row) {
                out.push(h('div', { class: 'ml-card' }, h('strong', { text: row.name || row.folder }), ' ' + (row.detail || '') + ' ',
                    row.action === 'Install' || row.action === 'Update' ? btn(row.action, 'addonInstall', { id: id, folder: row.folder }, opts(!row.canAct)) : null,
                    row.action === 'Remove' ? btn('Remove', 'addonRemove', { id: id, folder: row.folder }, opts(!row.canRemove)) : null));
            });
            if (!(content.addons || []).length) out.push(h('p', { class: 'ml-small', text: 'No add-ons offered for this client.' }));
            var g = content.graphics;
            if (g) {
                var option = h('select', {}, (g.options || []).map(function (o) { return h('option', { value: o.id, text: o.label + ((g.chosen || []).indexOf(o.id) >= 0 ? ' (chosen)' : '') }); }));
                out.push(h('h3', { text: 'Visual options' }),
                    h('div', { data: { 'graphics-options': 'content' } }, h('span', { class: 'ml-label', text: 'Profile ' + g.profile + (g.applied ? ', applied ' + g.applied : '') + (g.pending ? ', pending update' : '') + ' ' }), option,
                        btn('Add option', 'contentOption', function () { return { id: id, kind: 'graphics', option: option.value, install: true }; }, opts()),
                        btn('Remove option', 'contentOption', function () { return { id: id, kind: 'graphics', option: option.value, install: false }; }, opts())),
                    g.modelsDetail ? h('p', { class: 'ml-small', text: g.modelsDetail }) : null);
            }
            // Restoring names the profile the client's release withdrew.
            if (withdrawn) out.push(btn('Restore original graphics', 'contentOption', { id: id, kind: 'restoreGraphics', option: withdrawn, install: false }, opts()));
            if (content.skin) out.push(h('h3', { text: 'Character textures' }), json(content.skin),
                h('div', { class: 'ml-row' }, btn('Standard resolution', 'skinSetting', { id: id, factor: 1 }, opts(!content.skin.canApply)),
                    btn('Higher resolution', 'skinSetting', { id: id, factor: 4 }, opts(!content.skin.canApply)),
                    btn('Recover', 'skinRecovery', { id: id }, opts(!content.skin.canRecover)),
                    btn('Roll back', 'skinRollback', { id: id }, opts(!content.skin.canRollback))));
            if (content.renderer) out.push(h('h3', { text: 'Optional renderer' }), json(content.renderer),
                h('div', { class: 'ml-row' }, [['rendererInstall', 'canInstall'], ['rendererUpdate', 'canUpdate'], ['rendererRemove', 'canRemove'], ['rendererRecovery', 'recoveryPending']].map(function (c) {
                    return btn(c[0].slice(8), c[0], { id: id }, opts(!content.renderer[c[1]]));
                })));
            var review = content.graphicsReview;
            if (review) out.push(h('h3', { text: 'Older water archive' }), h('p', { text: review.message }),
                review.canRetire ? btn('Retire it', 'externalGraphicsRetire', { id: id }, opts()) : null,
                review.canRecover ? btn('Recover it', 'externalGraphicsRecover', { id: id }, opts()) : null);
            return out;
        });
    }
    function graphicsArgs(command, selection) {
        var form = $('[data-graphics-form]'), id = contentId(), profile = value(form, 'graphicsProfile'), target = value(form, 'visualTarget');
        // The reviewed selection is the client's state as the host compares it.
        var c = client(id) || {};
        var review = { release: c.graphicsReleaseHash, startingProfile: c.graphicsEditProfile || 'original', baseline: c.pendingGraphicsBaseline, applied: c.graphicsVerified ? c.appliedGraphicsProfile || 'original' : null };
        switch (command) {
            case 'graphicsEstimate': local.ticket++; return selection ? { id: id, profile: target, ticket: local.ticket, inline: false, selection: review } : { id: id, profile: profile, ticket: local.ticket, inline: false };
            case 'cancelGraphicsEstimate': return { ticket: local.ticket, inline: false };
            case 'applyVisualSelection': return { id: id, release: review.release, startingProfile: review.startingProfile, target: target };
            case 'cancelPendingVisual': return { id: id, option: value(form, 'visualOption') };
            default: return { id: id, profile: profile };
        }
    }

    // --- publisher ------------------------------------------------------------------------------
    function renderPublisher() {
        var p = S.publisher, working = !!S.publisherWorking || !!(p && p.active), can = !!S.canPublish;
        $('[data-publisher-phase]').textContent = can ? S.publisherPhase || '' : S.checkingPublisherAccess ? 'Checking publisher access…' : 'Publisher access must be verified first.';
        $('[data-publisher-retry]').hidden = can || !S.publisherAccessRetry;
        $('[data-publisher-retry]').disabled = !!S.checkingPublisherAccess;
        $('[data-publisher-inspect]').disabled = !can || working;
        $('[data-publisher-source]').disabled = !can || working;
        $('[data-publisher-log=last]').disabled = !(p && p.hasLog);
        $('[data-publisher-log=failed-comparison]').disabled = !(p && p.hasFailedComparisonLog);
        fill($('[data-publisher-sections]'), [can, working, local.confirm], function () {
            return h('table', { class: 'ml-table' }, SECTIONS.map(function (part) {
                var confirm = local.confirm[part];
                return h('tr', {}, h('td', { text: part }),
                    h('td', {}, btn('Status', 'publisherStatus', { part: part }, { disabled: !can || working, out: 'publisher' })),
                    h('td', {}, btn('Publish', 'publisherPublish', function () { return publishArgs(part, null); }, { disabled: !can || working, data: { 'publisher-publish': part }, out: 'publisher', then: publishReply })),
                    h('td', {}, confirm ? btn('Confirm and publish', 'publisherPublish', function () { return publishArgs(part, confirm); }, { disabled: !can || working, out: 'publisher', then: publishReply }) : null));
            }));
        });
        fill($('[data-publisher-state]'), p, function () {
            if (!p) return null;
            var progress = p.progress;
            return [h('p', { text: (p.configured ? 'Workspace ready' : 'Workspace not set up') + (p.active ? ' · working on ' + (p.activeSection || '') + ' for ' + p.elapsedSeconds + ' s' : '') }),
                progress && progress.total ? meter(Math.round(100 * progress.completed / progress.total), progress.phase || progress.message) : null, json(p)];
        });
        fill($('[data-overviews]'), can, function () {
            return Object.keys(OVERVIEWS).map(function (command) { return btn(OVERVIEWS[command], command, {}, { disabled: !can, out: 'publisher' }); });
        });
        fill($('[data-player-reports]'), S.playerReports, function (reports) {
            if (!reports) return null;
            return [(reports.users || []).length ? h('h4', { text: 'Players' }) : null, (reports.users || []).map(function (user) {
                var group = user.group || user.id;
                return h('div', { class: 'ml-card' }, json(user), group ? btn('Open reports', 'loadReports', { group: String(group) }, { out: 'publisher' }) : null);
            }), reports.view ? json(reports.view) : null];
        });
    }
    function publishArgs(part, confirm) {
        var form = $('[data-publisher-options]');
        var args = { part: part };
        if (confirm) args.confirm = confirm;
        ['retireOption', 'retireFrom', 'relistOption'].forEach(function (name) { var v = value(form, name); if (v) args[name] = v; });
        return args;
    }
    function publishReply(reply) {
        var result = reply.result;
        if (result && result.confirm) local.confirm[result.part] = result.candidateHash;
        else if (!reply.error) local.confirm = {};
        render();
    }

    // --- settings -------------------------------------------------------------------------------
    function renderSettings() {
        var prefs = S.preferences || {};
        $$('[data-preference]').forEach(function (input) {
            if (input === document.activeElement) return;
            var v = prefs[input.getAttribute('data-preference')];
            if (input.type === 'checkbox') input.checked = !!v; else input.value = v == null ? '' : String(v);
        });
        $('[data-consent=actionStatsConsent]').checked = !!S.shareActionStats;
        $('[data-consent=actionStatsConsent]').disabled = !!S.actionStatsUnavailable;
        $('[data-consent=reliabilityConsent]').checked = !!S.shareReliability;
        $('[data-consent=reliabilityConsent]').disabled = !!S.reliabilityUnavailable;
        var u = S.hubUpdate || {};
        $('[data-hub-version]').textContent = u.version || '';
        $('[data-hub-update]').textContent = (u.summary || '') + (u.availableVersion ? ' New version: ' + u.availableVersion + '.' : '') + (u.progress != null ? ' ' + u.progress + '%' : '');
        $('[data-hub-install]').disabled = !u.canUpdate || busy();
        $('[data-hub-check]').disabled = busy();
        $('[data-update-warning]').textContent = [S.updateWarning, u.notes].filter(Boolean).join(' ');
        $('[data-settings-path]').textContent = S.settingsPath || '';
        fill($('[data-reports]'), S.reports, function (r) {
            return r ? h('p', { class: 'ml-small', text: [r.status, r.pending ? r.pending + ' reports waiting to send.' : '', r.result].filter(Boolean).join(' ') }) : null;
        });
        var form = $('[data-problem-form]');
        fill(field(form, 'firstLaunchClient'), clients().map(function (c) { return [c.id, c.name]; }), function (list) {
            return [h('option', { value: '', text: 'None' })].concat(list.map(function (c) { return h('option', { value: c[0], text: c[1] }); }));
        });
        fill(field(form, 'incident'), [S.reportIncidentEpoch, S.reportIncidents], function () {
            return [h('option', { value: '', text: 'None' })].concat((S.reportIncidents || []).map(function (i) {
                return h('option', { value: i.id, text: i.utc + ' ' + i.action + (i.clientLabel ? ' (' + i.clientLabel + ')' : '') + ': ' + i.result });
            }));
        });
    }

    // --- wiring ---------------------------------------------------------------------------------
    function submit(selector, handler) {
        $(selector).addEventListener('submit', function (e) { e.preventDefault(); if (S && S.signedIn) handler(e.target); });
    }
    function click(selector, handler) {
        $$(selector).forEach(function (el) { el.addEventListener('click', function (e) { handler(e.currentTarget, e); }); });
    }
    function wire() {
        click('[data-window]', function (b) { act('window', { action: b.getAttribute('data-window') }); });
        click('[data-nav]', function (b) { if (S && S.signedIn) showPage(b.getAttribute('data-nav'), true); });
        click('[data-expansion]', function (b) { if (S && S.signedIn) act('page', { page: page, expansion: b.getAttribute('data-expansion') }); });
        click('[data-error-close]', function () { $('[data-error]').hidden = true; });
        click('[data-launch-wrap]', function () {
            if (!S || !S.signedIn) return;
            if (canLaunch()) { act('launch', {}, 'play'); return; }
            // A launch that could not start is reported with the selection it was blocked on and
            // the reason its first client that cannot launch gives (a client no longer listed: the profile).
            var selected = S.selectedProfiles ? S.selectedProfiles[S.screenExpansion] : S.selectedProfileId;
            var ids = selected ? ((expansionProfiles().filter(function (p) { return p.id === selected; })[0] || {}).slots || []).map(function (s) { return s.clientId; }) : selectedIds();
            var blocked = ids.map(function (id) { return client(id) || null; }).filter(function (c) { return !c || !c.canLaunch; })[0];
            act('observeLaunchBlock', { profile: selected || '', clients: ids, reason: blocked === undefined ? 'status' : blocked ? BLOCKS[blocked.state] || 'status' : 'profile' });
        });
        click('[data-close-config]', function () { local.configId = null; $('.ml-config-dialog').close(); });
        $('.ml-config-dialog').addEventListener('close', function () { local.configId = null; });

        // Profiles
        click('[data-profile-slot]', function () { if (local.slots.length < 10) { local.slots.push({ clientId: '', accountId: 0, characterGuid: 0 }); render(); } });
        click('[data-profile-new]', function () { editProfile(null); });
        submit('[data-profile-form]', function (form) {
            act('profileSave', { id: value(form, 'profileId') || null, name: value(form, 'profileName'), slots: local.slots }, 'play').then(function (r) { if (!r.error) editProfile(null); });
        });

        // Clients
        click('[data-add]', function () { if (S && S.signedIn) { $('[data-add-form]').hidden = false; } });
        click('[data-cancel-add]', function () { $('[data-add-form]').hidden = true; });
        submit('[data-add-form]', function (form) {
            act('add', { folder: value(form, 'clientPath'), name: value(form, 'clientName') }, 'clients').then(function (r) { if (!r.error) form.hidden = true; });
        });
        click('[data-browse]', function (b) {
            var input = b.form.elements[b.getAttribute('data-browse')];
            act(b.getAttribute('data-browse-command'), { folder: input.value.trim() }).then(function (r) { if (typeof r.result === 'string') input.value = r.result; });
        });
        submit('[data-discover-form]', function (form) { act('discover', { root: value(form, 'discoveryRoot') || null }, 'clients'); });
        click('[data-discover-cancel]', function () { act('cancelDiscovery', {}); });
        click('[data-close-form]', function (b) { b.closest('form').hidden = true; });
        submit('[data-settings-form]', function (form) {
            act('edit', { id: local.formClient, name: value(form, 'settingsName'), account: value(form, 'settingsAccount'), character: value(form, 'settingsCharacter') }, 'clients')
                .then(function (r) { if (!r.error) form.hidden = true; });
        });
        click('[data-duplicate-browse]', function () {
            var form = $('[data-duplicate-form]'), input = field(form, 'duplicateDestination');
            act('browseDuplicate', { id: local.formClient, folder: input.value.trim(), destination: input.value.trim() }, 'clients').then(function (r) { if (typeof r.result === 'string') input.value = r.result; });
        });
        submit('[data-duplicate-form]', function (form) { act('duplicate', { id: local.formClient, name: value(form, 'duplicateName'), destination: value(form, 'duplicateDestination') }, 'clients'); });
        click('[data-setup-info]', function () { act('setupInfo', { id: local.formClient }, 'clients'); });
        click('[data-setup-plan]', function () { var a = setupArgs(); act('setupPlan', { id: a.id, targets: a.targets, preferences: a.preferences }, 'clients'); });
        submit('[data-setup-form]', function () { act('copySetup', setupArgs(), 'clients'); });
        function reconnectArgs() {
            var c = client(local.formClient) || {};
            return { id: local.formClient, oldFolder: c.folder, folder: value($('[data-reconnect-form]'), 'reconnectFolder'), accountGeneration: S.accountGeneration };
        }
        click('[data-reconnect-inspect]', function () {
            act('prepareReconnect', reconnectArgs(), 'clients').then(function (r) {
                local.reconnect = r.error ? null : r.result;
                if (local.reconnect) field($('[data-reconnect-form]'), 'reconnectFolder').value = local.reconnect.folder;
                $('[data-reconnect-apply]').disabled = !local.reconnect;
            });
        });
        submit('[data-reconnect-form]', function (form) {
            if (!local.reconnect) return;
            act('reconnectClient', Object.assign(reconnectArgs(), { folder: local.reconnect.folder, folderIdentity: local.reconnect.folderIdentity }), 'clients')
                .then(function (r) { if (!r.error) { form.hidden = true; local.reconnect = null; } });
        });
        click('[data-storage]', function () { if (S && S.signedIn) act('storageList', {}, null).then(storageResult); });

        // Download: the cached offer shows at once, the live read replaces it.
        function openDownload(intent) {
            var form = $('[data-download-form]');
            local.form = local.form || uuid();
            form.hidden = false;
            if (intent === 'open') act('clientPackageCache', {}).then(function (r) { if (r.result && !local.offer) { local.offer = r.result; render(); } });
            act('clientPackage', { form: local.form, intent: intent }, 'clients').then(function (r) {
                if (!r.result) return;
                local.offer = r.result;
                if (r.result.folder && !value(form, 'downloadFolder')) field(form, 'downloadFolder').value = r.result.folder;
                if (!value(form, 'downloadName')) field(form, 'downloadName').value = r.result.expansion === 'tbc' ? 'The Burning Crusade' : 'Vanilla';
                render();
                act('downloadFormOutcome', { form: local.form, outcome: 'ready' });
            });
        }
        click('[data-download-open]', function () { if (S && S.signedIn) openDownload('open'); });
        click('[data-download-retry]', function () { openDownload('retry'); });
        click('[data-download-close]', function () {
            act('dismissDownloadAvailability', { form: local.form });
            act('downloadFormOutcome', { form: local.form, outcome: 'closed' });
            $('[data-download-form]').hidden = true; local.form = null; local.offer = null;
        });
        submit('[data-download-form]', function (form) {
            act('downloadFormOutcome', { form: local.form, outcome: 'install' });
            act('downloadClient', { name: value(form, 'downloadName'), folder: value(form, 'downloadFolder') }, 'clients');
        });

        // Notes, accounts, content, publisher
        click('[data-notes-refresh]', function () { act('notes', {}); });
        click('[data-account-window]', function (b) { act('accountWindow', { mode: b.getAttribute('data-account-window') }, 'accounts'); });
        click('[data-connect]', function () { act('connect', {}); });
        $('[data-content-client]').addEventListener('change', function () { loadContent(false); });
        click('[data-content-load]', function () { loadContent(false); });
        click('[data-content-skins]', function () { loadContent(true); });
        click('[data-graphics]', function (b) {
            var c = b.getAttribute('data-graphics');
            act(c, graphicsArgs(c, b.hasAttribute('data-selection')), c === 'graphicsPreview' ? null : 'content').then(function (r) {
                // A preview answers with its before and after images; a command that changes the
                // client reads its content again.
                if (c === 'graphicsPreview') fill($('[data-graphics-preview]'), r.result, function (p) { return p ? [h('img', { src: p.before, alt: 'Before', title: 'Before' }), h('img', { src: p.after, alt: 'After', title: 'After' })] : null; });
                else if (c.indexOf('Estimate') < 0) loadContent(false, true);
            });
        });
        click('[data-publisher-retry]', function () { act('publisherRetryAccess', {}, 'publisher'); });
        click('[data-publisher-inspect]', function () { act('publisherInspect', {}, 'publisher'); });
        click('[data-publisher-source]', function () { act('publisherOpenSource', {}, 'publisher'); });
        click('[data-publisher-folder]', function () { act('publisherOpenFolder', { folder: value($('[data-publisher-setup]'), 'publisherFolder') }, 'publisher'); });
        submit('[data-publisher-setup]', function (form) { act('publisherSetup', { folder: value(form, 'publisherFolder') }, 'publisher'); });
        click('[data-publisher-log]', function (b) { act('publisherLog', { which: b.getAttribute('data-publisher-log') }, 'publisher'); });
        submit('[data-report-reference]', function (form) { act('reportReference', { reference: value(form, 'reference') }, 'publisher'); });
        submit('[data-report-group]', function (form) { act('loadReports', { group: value(form, 'group') }, 'publisher'); });
        click('[data-report-users]', function () { act('loadReports', {}, 'publisher'); });
        submit('[data-report-status]', function (form) { act('reportStatus', { group: value(form, 'statusGroup'), fingerprint: value(form, 'fingerprint'), status: value(form, 'status') }, 'publisher'); });

        // Settings
        click('[data-preferences-tab]', function (b) {
            var tab = b.getAttribute('data-preferences-tab');
            $$('[data-tab]').forEach(function (t) { t.hidden = t.getAttribute('data-tab') !== tab; });
            $$('[data-preferences-tab]').forEach(function (o) { o.classList.toggle('ml-current', o === b); });
        });
        document.addEventListener('change', function (e) {
            var input = e.target, name = input.getAttribute && input.getAttribute('data-preference');
            if (!name) return;
            var v = input.type === 'checkbox' ? input.checked : input.hasAttribute('data-number') ? Number(input.value) : input.value;
            act('preferences', { name: name, value: v }, 'settings');
        });
        $$('[data-consent]').forEach(function (input) {
            input.addEventListener('change', function () { act(input.getAttribute('data-consent'), { enabled: input.checked }, 'settings'); });
        });
        click('[data-hub-check]', function () { act('hubCheck', {}, 'settings'); });
        click('[data-hub-install]', function () { act('hubUpdate', {}, 'settings'); });
        click('[data-simple]', function (b) { act(b.getAttribute('data-simple'), {}, 'settings'); });
        submit('[data-problem-form]', function (form) {
            var args = { summary: value(form, 'summary'), description: value(form, 'description') };
            if (form.elements.firstLaunchClient.value) args.firstLaunchClient = form.elements.firstLaunchClient.value;
            var incident = (S.reportIncidents || []).filter(function (i) { return i.id === form.elements.incident.value; })[0];
            if (incident) { args.incident = incident.id; args.preview = incident.steps; args.receipt = incident.receipt; }
            act('sendProblem', args, 'settings').then(function (r) { if (!r.error) form.reset(); });
        });
    }

    function onMessage(e) {
        var message = e.data;
        if (typeof message === 'string') { try { message = JSON.parse(message); } catch (error) { return; } }
        if (!message) return;
        if (message.type === 'reply') {
            var resolve = pending[message.id];
            delete pending[message.id];
            if (resolve) resolve(message);
        } else if (message.type === 'state' && message.state) {
            S = message.state;
            render();
        }
    }

    // The host calls these through ExecuteScriptAsync.
    window.norrimex = {
        showPage: function (name) {
            // The host already holds the page; posting it again lets the host apply what opening
            // it means (notes are then marked read).
            return showPage(name, name !== page || name === 'notes');
        },
        inspect: function () {
            return {
                page: page,
                expansion: S ? S.screenExpansion : null,
                signedIn: !!(S && S.signedIn),
                clients: S ? S.clients.length : 0,
                configOpen: $('.ml-config-dialog').open,
                error: $('[data-error]').hidden ? null : $('[data-error-text]').textContent,
                publisher: S && S.canPublish ? { phase: S.publisherPhase, working: !!S.publisherWorking, configured: !!(S.publisher && S.publisher.configured), active: !!(S.publisher && S.publisher.active) } : null
            };
        }
    };

    var faulted = false;
    window.addEventListener('error', function () { if (!faulted && bridge) { faulted = true; send('uiFault', {}); } });

    wire();
    showPage('accounts', false);
    if (bridge) {
        bridge.addEventListener('message', onMessage);
        send('ready', {});
    } else showError('This page runs inside the launcher window.');
})();
