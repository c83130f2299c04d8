// Game server weapon (Default flags): a small window with the player's client.visits flag, the
// clientr and serverr flags, the "news" collection, and buttons that call the server (shoot, post
// news, poke the nearest NPC), query the news, fetch from the "tips" collection (cached across
// runs), have the server make this weapon join or leave the greeter class, and ask for the level
// again (updatelevel). Typing "/shoot" in the chat bar shoots too.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });

    let win, info, news, reply, classes, self;

    function add(ctrl, x, y, w, h, props) {
        ctrl.x = x; ctrl.y = y; ctrl.width = w; ctrl.height = h;
        Object.assign(ctrl, props || {});
        win.addControl(ctrl);
        return ctrl;
    }

    function showNews() {
        const lines = [];
        collection("news").forEach((key, record) => lines.push(key + ". " + record.title + " (" + record.author + ")"));
        news.text = lines.join("\n");
    }

    function showInfo() {
        info.text = "Visits: " + (client.visits ?? 0) + "   Players online: " + (serverr.online ?? "?")
            + "   You: " + (clientr.account ?? "?") + " #" + (clientr.id ?? "?") + "\n" + (serverr.motd ?? "");
        const joined = self.joinedclasses;
        classes.text = "Classes: " + (joined.length ? joined.join(", ") + " - " + self.greet(player.nick) : "none");
    }

    e.onCreated = function () {
        self = this;
        client.visits = (client.visits ?? 0) + 1;
        win = new GuiWindowCtrl("Demo_Window");
        win.x = 10; win.y = 10; win.width = 330; win.height = 370;
        win.text = "Demo"; win.canclose = false; win.canmove = true;
        info = add(new GuiTextCtrl("Demo_Info"), 12, 30, 306, 40, {});
        news = add(new GuiMultiLineTextCtrl("Demo_News"), 12, 74, 306, 110, { readonly: true });
        reply = add(new GuiTextCtrl("Demo_Reply"), 12, 190, 306, 20, { text: "" });
        const shoot = add(new GuiButtonCtrl("Demo_Shoot"), 12, 218, 96, 28, { text: "Shoot" });
        shoot.onAction = () => triggerServer("weapon", "demo", "shoot");
        const post = add(new GuiButtonCtrl("Demo_Post"), 117, 218, 96, 28, { text: "Post news" });
        post.onAction = () => triggerServer("weapon", "demo", "news", "Hello from " + player.account);
        const poke = add(new GuiButtonCtrl("Demo_Poke"), 222, 218, 96, 28, { text: "Poke NPC" });
        poke.onAction = () => triggerAction(player.x + 1, player.y + 1, "poke");
        const query = add(new GuiButtonCtrl("Demo_Query"), 12, 254, 96, 28, { text: "Query" });
        query.onAction = async () => {
            const records = await collection("news").query({ limit: 3 });
            reply.text = "Query: " + JSON.stringify(records).slice(0, 60);
        };
        const fetchTips = add(new GuiButtonCtrl("Demo_Fetch"), 117, 254, 96, 28, { text: "Fetch tips" });
        fetchTips.onAction = async () => {
            const tips = await collection("tips").fetch(["1", "2", "9"]);
            reply.text = "Tips: " + tips.map(t => t ? t.text : "none").join(" / ");
        };
        const member = add(new GuiButtonCtrl("Demo_Class"), 222, 254, 96, 28, { text: "Join/leave" });
        member.onAction = () => triggerServer("weapon", "demo", "class");
        const update = add(new GuiButtonCtrl("Demo_Update"), 12, 290, 306, 28, { text: "Update level" });
        update.onAction = () => { updatelevel(); reply.text = "Asked for the level again"; };
        classes = add(new GuiTextCtrl("Demo_Classes"), 12, 328, 306, 20, { text: "" });
        collection("news").on("change", showNews).on("reset", showNews);
        showNews();
        showInfo();
        setInterval(showInfo, 1000);
    };

    // The server echoes every triggerServer call back as ("echo", ...params).
    e.onActionClientSide = function (kind, ...args) {
        reply.text = "Server: " + kind + " " + JSON.stringify(args);
    };

    e.onPlayerChats = function (who, text) {
        if (text === "/shoot" && who.id === player.id) triggerServer("weapon", "demo", "shoot");
    };

    e.onShotAt = function (x, y, data) {
        echo("arrow struck at " + Math.round(x) + "," + Math.round(y));
    };

    return e;
})();
