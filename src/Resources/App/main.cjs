// Opens the game portal in one window, started by the launcher as
// "CalnoTra Game.exe --lang=pt-BR --display=fullscreen".
const path = require("path");
const { app, BrowserWindow } = require("electron");
const policy = require("./policy.cjs");
const desktopAuth = require("./desktop-auth.cjs");

function option(name) {
  const found = process.argv.find((value) => value.startsWith(name));
  return found ? found.slice(name.length) : "";
}

const lang = ["en", "pt-BR", "es"].includes(option("--lang=")) ? option("--lang=") : "en";

app.whenReady().then(() => {
  const window = new BrowserWindow({
    width: 1280,
    height: 720,
    fullscreen: option("--display=") === "fullscreen",
    icon: path.join(__dirname, "icon.ico"),
    autoHideMenuBar: true,
    webPreferences: { preload: path.join(__dirname, "preload.cjs"), contextIsolation: true, sandbox: true }
  });
  policy.attach(window);
  desktopAuth.attach(window);
  window.loadURL(policy.PORTAL + "/jogar?lang=" + encodeURIComponent(lang));
});

app.on("window-all-closed", () => app.quit());
