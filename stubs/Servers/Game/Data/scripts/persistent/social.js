// Friends and private messages (persistent system script, stays loaded on game servers), with the
// way back to the Login Server while on a game server and the reason a join failed or a server dropped.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });

    let win, back, friendName, notice, pmTo, pmText, pmLog;
    let rows = [];
    let serverNote = "";   // why the last join failed or the last server dropped, until the next join
    const conversation = [];

    function add(ctrl, x, y, w, h, props) {
        ctrl.x = x; ctrl.y = y; ctrl.width = w; ctrl.height = h;
        Object.assign(ctrl, props || {});
        win.addControl(ctrl);
        return ctrl;
    }

    function say(line) {
        conversation.push(line);
        if (conversation.length > 50) conversation.shift();
        pmLog.text = conversation.join("\n");
    }

    function showFriends() {
        for (const c of rows) c.destroy();
        rows = [];
        friends.list().forEach((f, i) => {
            const where = f.online ? (f.server ? "on " + f.server.name : "online") : "offline";
            const y = 96 + i * 28;
            rows.push(add(new GuiTextCtrl("Social_Friend" + i), 16, y, 200, 24, { text: f.account + " - " + where }));
            const pm = add(new GuiButtonCtrl("Social_FriendPM" + i), 220, y, 50, 24, { text: "PM" });
            pm.onAction = () => { pmTo.text = f.account; };
            const remove = add(new GuiButtonCtrl("Social_FriendRemove" + i), 276, y, 68, 24, { text: "Remove" });
            remove.onAction = () => friends.remove(f.account);
            rows.push(pm, remove);
        });
        notice.text = serverNote || (!friends.connected ? "Friends service not connected."
            : rows.length === 0 ? "No friends yet: add one below." : "");
    }

    // A sender is an onPMReceived argument or a pendingPMs() entry: { account, server, system }.
    function readPMs(sender) {
        for (const m of openPM(sender))
            say((m.system ? "[system] " : sender.account + ": ") + m.text);
    }

    function sendTyped() {
        const to = (pmTo.text || "").trim(), text = (pmText.text || "").trim();
        if (!to || !text) return;
        sendPM(to, text);
        say("to " + to + ": " + text);
        pmText.text = "";
    }

    e.onCreated = function () {
        win = new GuiWindowCtrl("Social_Window");
        win.x = Math.max(470, ScreenWidth - 370); win.y = 40; win.width = 360; win.height = 520;
        win.text = "Friends"; win.canclose = false; win.canmove = true;
        back = add(new GuiButtonCtrl("Social_Back"), 16, 32, 328, 28, { text: "Back to the Login Server" });
        back.onAction = () => servers.returnToLogin();
        back.visible = !session.onLoginServer;
        notice = add(new GuiTextCtrl("Social_Notice"), 16, 66, 328, 24, { text: "" });
        friendName = add(new GuiTextEditCtrl("Social_FriendName"), 16, 300, 240, 26, { placeholder: "Account name" });
        const addFriend = add(new GuiButtonCtrl("Social_FriendAdd"), 262, 300, 82, 26, { text: "Add" });
        addFriend.onAction = () => {
            const name = (friendName.text || "").trim();
            if (name) { friends.add(name); friendName.text = ""; }
        };
        pmTo = add(new GuiTextEditCtrl("Social_PmTo"), 16, 340, 328, 26, { placeholder: "Send a private message to..." });
        pmLog = add(new GuiMultiLineTextCtrl("Social_PmLog"), 16, 372, 328, 92, { readonly: true, text: "" });
        pmText = add(new GuiTextEditCtrl("Social_PmText"), 16, 470, 250, 26, { placeholder: "Message" });
        pmText.on("submit", sendTyped);
        const send = add(new GuiButtonCtrl("Social_PmSend"), 272, 470, 72, 26, { text: "Send" });
        send.onAction = sendTyped;
        showFriends();
        for (const p of pendingPMs()) readPMs(p);
    };

    e.onServerChanged = function (server, isLogin) {
        if (back) back.visible = !isLogin;
        if (!isLogin) serverNote = "";
    };
    e.onFriendsChanged = function () { showFriends(); };
    e.onFriendRemoved = function (account) { showFriends(); notice.text = account + " was removed."; };
    e.onFriendError = function (account, code) { notice.text = "Friend " + account + ": " + code; };
    e.onPMReceived = function (sender) { readPMs(sender); };
    e.onPMFailed = function (to, code) { say("(not delivered to " + to + ": " + code + ")"); };
    // This script stays loaded while the hub is away, so it reports failed joins and drops.
    e.onServerSwitchFailed = function (target, reason) {
        notice.text = serverNote = "Could not join " + (target ? target.name : "the server") + ": " + reason;
    };
    e.onServerDisconnected = function (reason) { notice.text = serverNote = "Disconnected: " + reason; };

    return e;
})();
