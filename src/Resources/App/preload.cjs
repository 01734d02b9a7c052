// Lets the portal page know it runs inside the desktop client rather than a browser.
const { contextBridge } = require("electron");

contextBridge.exposeInMainWorld("calnotraDesktop", { desktop: true });
