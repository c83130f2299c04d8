// Client script of the sign NPC in start.glvl.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });
    e.onPlayerEnters = function (player) { this.chat = "Welcome to the stand-in world!"; };
    e.onActionSay = function (text) { this.chat = String(text); };
    e.onShot = function (data) { this.chat = "Ouch!"; };
    return e;
})();
