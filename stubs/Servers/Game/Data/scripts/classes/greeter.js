// Game server class: joined by the demo weapon (ClassJoin) and by the guard NPC (NpcAdd).
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });
    e.onCreated = function () { echo("greeter class joined"); };
    e.greet = function (who) { return "Greetings, " + who + "!"; };
    return e;
})();
