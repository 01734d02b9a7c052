// The portal opens its sign-in pages as pop-ups; they load in the game window itself, so the
// session they start belongs to the game. Any other pop-up opens in the default browser.
const policy = require("./policy.cjs");

function attach(window) {
  window.webContents.setWindowOpenHandler(({ url }) => {
    if (policy.onPortal(url)) window.loadURL(url);
    else policy.openOutside(url);
    return { action: "deny" };
  });
}

module.exports = { attach };
