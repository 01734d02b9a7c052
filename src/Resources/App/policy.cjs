// Keeps the game window on the portal; a link anywhere else opens in the default browser.
const { shell } = require("electron");

const PORTAL = "https://game-portal.example";

function onPortal(address) {
  try {
    return new URL(address).origin === PORTAL;
  } catch (error) {
    return false;
  }
}

function openOutside(address) {
  try {
    const url = new URL(address);
    if (url.protocol === "https:" || url.protocol === "http:") shell.openExternal(url.href);
  } catch (error) {
    // Not a web address: nothing is opened.
  }
}

function attach(window) {
  window.webContents.on("will-navigate", (event, address) => {
    if (onPortal(address)) return;
    event.preventDefault();
    openOutside(address);
  });
}

module.exports = { PORTAL, onPortal, openOutside, attach };
