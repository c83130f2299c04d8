// Game server weapon (Default flags): a script-made window with a code editor (highlighting, line
// numbers, auto-indent), a file name box, a syntax drop-down, a wrap check box, a font-size slider
// and a Save button. Every control reports its events to this script, which shows them on the
// status line; Save sends the code to the server, which echoes it back.
var __bundle = (() => {
    const e = {};
    Object.defineProperty(e, "__esModule", { value: true });

    let win, code, file, status;

    function add(ctrl, x, y, w, h, props) {
        ctrl.x = x; ctrl.y = y; ctrl.width = w; ctrl.height = h;
        Object.assign(ctrl, props || {});
        win.addControl(ctrl);
        return ctrl;
    }

    function show(text) { status.text = text; echo("[editor] " + text); }

    e.onCreated = function () {
        win = new GuiWindowCtrl("Editor_Window");
        win.x = 10; win.y = 390; win.width = 430; win.height = 320;
        win.text = "Script editor"; win.canclose = false; win.canmove = true;

        file = add(new GuiTextEditCtrl("Editor_File"), 10, 32, 200, 26, { text: "hello.js", placeholder: "File name" });
        file.onTextChanged = () => show("File name: " + file.text);
        file.on("submit", ev => show("Submitted " + ev.text));

        const syntax = add(new GuiDropDownCtrl("Editor_Syntax"), 220, 32, 90, 26, { items: ["js", "json", "none"], selected: 0 });
        syntax.on("change", ev => { code.syntax = ev.item || "none"; show("Syntax " + code.syntax); });

        const wrap = add(new GuiCheckboxCtrl("Editor_Wrap"), 320, 32, 100, 26, { text: "Wrap", checked: false });
        wrap.on("change", ev => { code.wrap = ev.state; show("Wrap " + (ev.state ? "on" : "off")); });

        code = add(new GuiMultiLineTextCtrl("Editor_Code"), 10, 66, 410, 170, {
            code: "js", tabsize: 4,
            text: "// Type here: each edit reaches the script.\nfunction greet(name) {\n    return \"Hello \" + name;\n}\n",
        });
        code.on("change", ev => show("Edited: " + ev.text.split("\n").length + " lines, " + ev.text.length + " chars"));

        const size = add(new GuiSliderCtrl("Editor_Size"), 10, 246, 200, 24, { min: 10, max: 24, value: 14, step: 1 });
        size.on("change", ev => { code.fontsize = ev.value; show("Font size " + ev.value); });

        const save = add(new GuiButtonCtrl("Editor_Save"), 320, 244, 100, 28, { text: "Save" });
        save.onAction = () => {
            show("Saving " + file.text + "...");
            triggerServer("weapon", "editor", "save", file.text, code.text);
        };

        status = add(new GuiTextCtrl("Editor_Status"), 10, 282, 410, 20, { text: "Ready." });
    };

    // The server echoes the save back as ("echo", "save", name, text).
    e.onActionClientSide = function (kind, verb, name, text) {
        if (kind === "echo" && verb === "save")
            show("Saved " + name + " on the server (" + String(text).length + " chars)");
    };

    return e;
})();
