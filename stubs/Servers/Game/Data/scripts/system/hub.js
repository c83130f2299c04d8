// Login Server hub (system script, unloaded on leaving the Login Server): the game servers from
// servers.list() as buttons, Sign out, the server's message of the day, and the client log.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });

    let win, status, motd, online, logBox;
    let serverButtons = [];
    const logLines = [];

    function add(ctrl, x, y, w, h, props) {
        ctrl.x = x; ctrl.y = y; ctrl.width = w; ctrl.height = h;
        Object.assign(ctrl, props);
        win.addControl(ctrl);
        return ctrl;
    }

    async function refresh() {
        status.text = "Loading the server list...";
        for (const b of serverButtons) b.destroy();
        serverButtons = [];
        try {
            const found = await servers.list();
            found.forEach((s, i) => {
                const b = add(new GuiButtonCtrl("Hub_Server" + i), 20, 110 + i * 40, 380, 34,
                              { text: s.name + "  (" + s.players + " online)" });
                b.onAction = () => {
                    status.text = "Connecting to " + s.name + "...";
                    servers.connect(s);
                };
                serverButtons.push(b);
            });
            status.text = found.length > 0 ? "Pick a server:" : "No game servers are listed.";
        } catch (err) {
            status.text = "Server list unavailable: " + (err && err.message ? err.message : err);
        }
    }

    e.onCreated = function () {
        win = new GuiWindowCtrl("Hub_Window");
        win.x = 40; win.y = 40; win.width = 420; win.height = 520;
        win.text = "Login Server"; win.canclose = false; win.canmove = true;
        motd = add(new GuiTextCtrl("Hub_Motd"), 20, 36, 380, 20, { text: "Welcome, " + session.account + "." });
        online = add(new GuiTextCtrl("Hub_Online"), 20, 58, 380, 20, { text: "" });
        status = add(new GuiTextCtrl("Hub_Status"), 20, 84, 380, 20, { text: "" });
        const again = add(new GuiButtonCtrl("Hub_Refresh"), 20, 300, 180, 30, { text: "Refresh" });
        again.onAction = () => refresh();
        const out = add(new GuiButtonCtrl("Hub_SignOut"), 220, 300, 180, 30, { text: "Sign out" });
        out.onAction = () => logout();
        add(new GuiTextCtrl("Hub_LogTitle"), 20, 340, 380, 20, { text: "Client log" });
        logBox = add(new GuiMultiLineTextCtrl("Hub_Log"), 20, 362, 380, 140, { readonly: true, text: logLines.join("\n") });
        refresh();
        triggerServer("weapon", "hub", "hello");
    };

    e.onServerChanged = function (server, isLogin) {
        if (isLogin && status) refresh();
    };

    // The Login Server answers triggerServer("weapon", "hub", "hello") with ("motd", text, accounts).
    e.onActionClientSide = function (kind, text, accounts) {
        if (kind !== "motd") return;
        motd.text = text;
        online.text = "On the Login Server: " + (accounts || []).join(", ");
    };

    e.onLogRaised = function (source, message) {
        logLines.push("[" + source + "] " + message);
        if (logLines.length > 100) logLines.shift();
        if (logBox) logBox.text = logLines.join("\n");
    };

    return e;
})();
