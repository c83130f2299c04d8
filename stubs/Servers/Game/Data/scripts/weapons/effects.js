// Game server weapon (Default flags): script-driven visuals and input. A sign image with a caption
// and a spark fountain (particle emitter) in the world, a hint line on the screen, a lantern
// light that follows the player at night (ambient light), the camera focused on the house or
// zoomed, and arrow buttons that walk the player by emulated keys (on a touch device, for as long
// as a finger holds them). Keys N, F and Z do the same as the buttons.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });

    let win, status, lamp;
    let night = false, focused = false, zoomed = false;

    function show(text) { status.text = text; echo("[effects] " + text); }

    function toggleNight() {
        night = !night;
        if (night) setambient(40, 50, 90); else resetambient();
        lamp.visible = night;
        show(night ? "Night: ambient 40,50,90 and a lantern" : "Day: ambient reset");
    }

    function toggleFocus() {
        focused = !focused;
        if (focused) setfocus(32, 6); else resetfocus();
        show(focused ? "Camera on the house (32,6)" : "Camera follows the player");
    }

    function toggleZoom() {
        zoomed = !zoomed;
        player.zoomfactor = zoomed ? 2 : 1;
        show("Zoom " + player.zoomfactor);
    }

    function button(name, x, y, w, text, action) {
        const b = new GuiButtonCtrl(name);
        b.x = x; b.y = y; b.width = w; b.height = 28; b.text = text;
        b.onAction = action;
        win.addControl(b);
        return b;
    }

    // Holds an arrow key for a moment, as if it were pressed: the player walks that way.
    function walk(key) {
        emulateKey(key, true);
        setTimeout(() => emulateKey(key, false), 400);
        show("Walking " + key.toLowerCase() + " (emulated key)");
    }

    e.onCreated = function () {
        const sign = findimg(1);
        sign.image = "sign.png"; sign.x = 26; sign.y = 34;
        const caption = findimg(2);
        caption.text = "Script images"; caption.x = 24.5; caption.y = 36.2;
        caption.fontsize = 14; caption.style = "b"; caption.textshadow = true;

        const fountain = findimg(3);
        fountain.x = 35; fountain.y = 34; fountain.width = 0; fountain.height = 0;   // only its sparks show
        const sparks = fountain.emitter;
        sparks.delaymin = 0.05; sparks.delaymax = 0.1; sparks.nrofparticles = 2; sparks.maxparticles = 120;
        sparks.particle.image = "spark.png"; sparks.particle.lifetime = 1.5;
        sparks.particle.speed = 3; sparks.particle.angle = Math.PI / 2;
        sparks.addlocalmodifier("once", 0, 0, "angle", "replace", Math.PI / 3, Math.PI * 2 / 3);
        sparks.addlocalmodifier("range", 0.5, 1.5, "alpha", "replace", 1, 0);

        lamp = findimg(4);
        lamp.lightcolor = "255,220,150"; lamp.lightradius = 5; lamp.lightintensity = 1;
        lamp.visible = false;
        lamp.drawaslight();

        const hint = findimg(5);
        hint.screen = true; hint.x = 400; hint.y = 6; hint.fontsize = 14; hint.textshadow = true;
        hint.text = "N: night   F: camera focus   Z: zoom   arrows below: emulated keys";

        win = new GuiWindowCtrl("Effects_Window");
        win.x = 910; win.y = 570; win.width = 360; win.height = 140;
        win.text = "Effects"; win.canclose = false; win.canmove = true;
        button("Effects_Night", 10, 30, 105, "Night", toggleNight);
        button("Effects_Focus", 125, 30, 105, "Focus", toggleFocus);
        button("Effects_Zoom", 240, 30, 105, "Zoom", toggleZoom);
        const touch = istouchdevice();
        [["Left", "<"], ["Up", "^"], ["Down", "v"], ["Right", ">"]].forEach(([key, label], i) => {
            const arrow = button("Effects_" + key, 10 + i * 85, 64, 80, label, touch ? null : () => walk(key));
            if (!touch) return;
            arrow.on("touchstart", () => { emulateKey(key, true); show("Touch: holding " + key); });
            arrow.on("touchend", () => { emulateKey(key, false); show("Touch: released " + key); });
        });
        status = new GuiTextCtrl("Effects_Status");
        status.x = 10; status.y = 100; status.width = 340; status.height = 20; status.text = "";
        win.addControl(status);
        show(touch ? "Touch mode: hold an arrow to walk" : "Ready.");
    };

    e.onUpdate = function () {
        if (night) { lamp.x = player.x + 1; lamp.y = player.y + 1.5; }
    };

    e.onKeyPressed = function (key) {
        if (key === "N") toggleNight();
        else if (key === "F") toggleFocus();
        else if (key === "Z") toggleZoom();
    };

    return e;
})();
