// The launcher's page: renders the LauncherState that the window posts and sends commands back.
"use strict";
const host = window.chrome && window.chrome.webview;
const $ = id => document.getElementById(id);
let state = null;

function send(type, extra) { if (host) host.postMessage(Object.assign({ type }, extra || {})); }
function text(id, value) { $(id).textContent = value == null ? "" : String(value); }
function show(id, visible) { $(id).hidden = !visible; }
function bytes(n) {
  const units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
  let i = 0;
  for (n = Number(n) || 0; n >= 1024 && i < units.length - 1; i++) n /= 1024;
  return (i ? n.toFixed(1) : n) + " " + units[i];
}
function el(tag, content, className) {
  const node = document.createElement(tag);
  if (content != null) node.textContent = content;
  if (className) node.className = className;
  return node;
}

const accountForms = {
  login: { email: true, password: true, submit: "Войти", links: [["register", "Регистрация"], ["reset", "Забыли пароль?"]] },
  register: { email: true, password: true, submit: "Зарегистрироваться", links: [["login", "Уже есть аккаунт"]] },
  verify: { code: true, submit: "Подтвердить", links: [["login", "Отмена"]] },
  reset: { email: true, submit: "Отправить код", links: [["login", "Назад"]] },
  "reset-confirm": { code: true, password: true, newPassword: true, submit: "Сменить пароль", links: [["login", "Отмена"]] },
};
const accountCommands = { login: "login", register: "register", verify: "verify", reset: "reset", "reset-confirm": "resetConfirm" };

function renderSetup(s) {
  text("installPath", s.installPath);
  text("freeBytes", bytes(s.freeBytes));
  text("exeBytes", bytes(s.exeBytes));
  $("setupProgress").value = s.setupProgress;
  show("setupProgress", s.setupStage === "installing" || s.setupStage === "done");
  if (s.setupStage === "installing") $("setupProgress").removeAttribute("value");
  text("setupStatus", s.setupStatus);
  $("setupStatus").className = s.setupStage === "error" ? "error" : "";
  $("install").disabled = s.setupBusy || s.setupStage === "done";
  $("browseInstall").disabled = s.setupBusy || s.setupStage === "done";
  show("launchInstalled", s.setupStage === "done");
}

function renderUpdate(s) {
  text("appVersion", s.appVersion);
  text("appUpdateStatus", s.appUpdateStatus);
  show("autoStartBox", s.canSelfUpdate);
  $("autoStartSwitch").checked = s.autoStart;
  show("appUpdate", s.appUpdateAvailable);
  text("appUpdateVersion", s.appUpdateVersion);
  show("appUpdateMandatory", s.appUpdateMandatory);
  text("appUpdateNotes", s.appUpdateNotes);
  show("appUpdateButton", s.canSelfUpdate);
  $("appUpdateButton").disabled = s.appUpdatePhase === "downloading" || s.appUpdatePhase === "applying";
  text("appUpdateNote", s.canSelfUpdate ? "" : "Обновление доступно только установленному лаунчеру.");
  show("appUpdateProgress", s.appUpdatePhase === "downloading");
  $("appUpdateProgress").value = s.appUpdateProgress;
  text("appUpdateError", s.appUpdateError);
}

function renderServers(s) {
  const list = $("servers");
  list.replaceChildren();
  for (const server of s.servers) {
    const button = el("button", null, "server" + (server.id === s.selectedServerId ? " selected" : ""));
    button.append(el("b", server.name), el("br"), el("span",
      [server.number && "№ " + server.number, server.mode, server.world].filter(Boolean).join(" · "), "muted"));
    const status = { online: "в сети", offline: "не в сети" }[server.status] || "состояние неизвестно";
    button.append(el("br"), el("span", status + (server.players != null ? `, игроков ${server.players}/${server.capacity ?? "?"}` : ""), "muted"));
    if (server.description) button.append(el("br"), el("span", server.description));
    button.onclick = () => send("selectServer", { id: server.id });
    list.append(button);
  }
  text("catalogNotice", s.catalogNotice);
  $("refreshServers").disabled = s.serverRefreshBusy;
  text("refreshServers", s.serverRefreshBusy ? "Обновляем…" : "Обновить");
  const selected = s.servers.find(server => server.id === s.selectedServerId);
  text("serverName", selected ? selected.name : "Сервер не выбран");
}

function renderContent(s) {
  text("manifest", s.manifestStatus === "loading" ? "Проверяем выпуск сервера…"
    : s.manifestStatus === "error" ? "Не удалось проверить выпуск сервера."
    : `Выпуск ${s.releaseVersion}, контент ${s.contentVersion}, размер ${bytes(s.packageBytes)}`);
  text("contentState", s.manifestStatus !== "ready" ? "" : s.contentReady ? "Файлы сервера готовы к игре."
    : s.contentPresent ? "Файлы сервера загружены, игре нужна подготовка." : "Файлы сервера ещё не установлены.");
  const busy = s.phase === "preparing" || s.phase === "installing";
  text("installContent", s.contentPresent ? "Обновить файлы" : "Установить файлы");
  show("installContent", s.contentUpdateAvailable || s.phase === "password");
  $("installContent").disabled = busy || s.manifestStatus === "loading";
  show("cancelContent", busy);
  show("contentPasswordBox", s.phase === "password");
  show("progressBox", busy);
  text("status", s.status);
  $("progress").value = s.progressPercent;
  text("progressText", `${s.progressPercent.toFixed(1)}% · ${bytes(s.completedBytes)} из ${bytes(s.totalBytes)} · ${bytes(s.speedBytes)}/с`);
  text("error", s.error);
  text("lastChecked", s.lastChecked || "ещё нет");
  text("gamePath", s.gamePath);
  $("browseGame").disabled = busy;
  text("clientPath", s.clientPath || "не подготовлен");
  text("runtimeStatus", s.runtimeStatus);
}

function renderPlay(s) {
  text("steam", s.steamConnected ? "Steam подключён." : "Steam не запущен.");
  const blocked = s.appUpdateAvailable && s.appUpdateMandatory;
  show("play", s.contentReady && !blocked);
  $("play").disabled = !(s.playPhase === "idle" || s.playPhase === "password");
  text("play", { authorizing: "Вход…", connecting: "Подключение…", playing: "В игре" }[s.playPhase] || "Играть");
  show("playPasswordBox", s.playPhase === "password");
  text("playStatus", blocked ? "Установите обязательное обновление лаунчера, чтобы играть." : s.playStatus);
  text("playError", s.playError);
}

function renderAccount(s) {
  show("account", s.accountOpen);
  text("chat", s.chatOpen ? "Закрыть чат" : "Чат");
  $("chat").title = !s.account ? "Войдите в аккаунт, чтобы открыть чат." : s.accountChatReady ? "" : "Чат сейчас недоступен.";
  const available = s.accountConfigKnown && s.accountEnabled;
  text("accountUnavailable", !s.accountConfigKnown ? "Сервис аккаунтов пока не ответил."
    : !s.accountEnabled ? "Аккаунты временно отключены."
    : !s.accountMailReady && s.accountPhase !== "signed-in" ? "Регистрация и сброс пароля сейчас недоступны." : "");
  const form = accountForms[s.accountPhase];
  show("accountForm", available && !!form);
  show("signedIn", available && s.accountPhase === "signed-in");
  if (form) {
    show("emailBox", !!form.email);
    show("codeBox", !!form.code);
    show("passwordBox", !!form.password);
    text("passwordLabel", form.newPassword ? "Новый пароль" : "Пароль");
    text("accountSubmit", s.accountBusy ? "Подождите…" : form.submit);
    const links = $("accountLinks");
    links.replaceChildren();
    for (const [phase, label] of form.links) {
      if (!s.accountMailReady && phase !== "login") continue;
      const link = el("a", label);
      link.href = "#";
      link.onclick = event => { event.preventDefault(); send("accountPhase", { phase }); };
      links.append(link, " ");
    }
  }
  $("accountSubmit").disabled = s.accountBusy;
  if (s.account) { text("displayName", s.account.displayName); text("accountEmail", s.account.email); }
  $("logout").disabled = s.accountBusy;
  const passport = $("passport");
  passport.replaceChildren();
  const p = s.accountPassport;
  if (s.accountDossierPhase === "loading") passport.append(el("p", "Загружаем досье…", "muted"));
  else if (s.accountDossierPhase === "empty") passport.append(el("p", "Досье ещё не оформлено.", "muted"));
  else if (s.accountDossierPhase === "error") passport.append(el("p", "Не удалось загрузить досье.", "error"));
  else if (s.accountDossierPhase === "ready" && p) {
    if (p.photoDataUrl) { const img = el("img"); img.src = p.photoDataUrl; img.width = 144; img.height = 180; passport.append(img); }
    passport.append(el("p", p.fullName), el("p", `Родился: ${p.birthDate}, ${p.birthPlace}`), el("p", "CID: " + p.cid, "muted"));
  }
  text("accountNotice", s.accountNotice);
  text("accountError", s.accountError);
}

function renderNews(s) {
  const list = $("news");
  list.replaceChildren();
  if (!s.news.length) list.append(el("p", "Новостей пока нет.", "muted"));
  for (const item of s.news) {
    const article = el("article", null, "box news");
    if (item.image) { const img = el("img"); img.src = item.image; img.alt = ""; article.append(img); }
    article.append(el("h3", item.title), el("p", [item.date, item.category].filter(Boolean).join(" · "), "muted"));
    for (const paragraph of item.body) article.append(el("p", paragraph));
    list.append(article);
  }
}

function render(s) {
  state = s;
  document.body.dataset.visible = s.windowVisible;
  show("setup", s.mode === "setup");
  show("launcher", s.mode === "launcher");
  if (s.mode === "setup") return renderSetup(s);
  renderUpdate(s);
  renderServers(s);
  renderContent(s);
  renderPlay(s);
  renderAccount(s);
  renderNews(s);
}

$("browseInstall").onclick = () => send("browseInstall");
$("install").onclick = () => send("install", Object.fromEntries(
  ["desktopShortcut", "startMenuShortcut", "autoStart", "registerUninstall"].map(id => [id, $(id).checked])));
$("launchInstalled").onclick = () => send("launchInstalled");
$("autoStartSwitch").onchange = event => send("autostart", { enabled: event.target.checked });
$("appUpdateButton").onclick = () => send("appUpdate");
$("refreshServers").onclick = () => send("refreshServers");
$("installContent").onclick = () => send("installContent", { password: $("contentPassword").value });
$("cancelContent").onclick = () => send("cancelContent");
$("browseGame").onclick = () => send("browseGame");
$("play").onclick = () => send("play", state && state.playPhase === "password" ? { password: $("playPassword").value } : {});
$("chat").onclick = () => send(state && state.chatOpen ? "closeChat" : "chat");
$("accountToggle").onclick = () => send("accountOpen", { open: !(state && state.accountOpen) });
$("accountSubmit").onclick = () => send(accountCommands[state.accountPhase],
  { email: $("email").value, password: $("password").value, code: $("code").value });
$("dossier").onclick = () => send("dossier");
$("logout").onclick = () => send("logout");
if (host) host.addEventListener("message", event => render(event.data));
send("ready");
