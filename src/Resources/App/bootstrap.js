// Electron starts the app at package.json's main; the window itself lives in main.cjs.
require("./main.cjs");
