// Client script of the guard NPC in start.glvl (member of the greeter class).
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });
    e.onPlayerEnters = function (player) {
        this.chat = typeof this.greet === "function" ? this.greet(player.nick || player.name) : "Halt!";
    };
    e.onActionSay = function (text) { this.chat = String(text); };
    e.onShot = function (data) { this.chat = "Ouch!"; };
    e.onMovementFinished = function () { this.setAni("idle"); };
    return e;
})();
