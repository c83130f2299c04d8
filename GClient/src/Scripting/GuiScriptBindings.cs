/*
 * Installs a JavaScript GUI layer in a script engine and advances its tween animations once per
 * frame. Install runs a prelude that keeps each control's state behind proxy objects: buffered
 * property writes, profiles, event listeners and running animations. The prelude also registers a
 * flush hook. That hook first emits a guicreate command for each new control that was not
 * destroyed. It then emits a guiset command for each dirty control that has buffered writes.
 * StepAnimations drives the animation side of the prelude through two of its globals. It calls
 * __guiAnimStep once, then calls __guiAnimSettle repeatedly, draining microtasks and clearing the
 * script context after each settle. StepAnimations therefore depends on Install having already run
 * in the same engine.
 */
namespace GClient.Scripting;

/// <summary>
/// The GUI script surface, installed on every weapon engine. The control API
/// lives entirely in a JavaScript prelude that buffers property writes and
/// flushes them as queued commands from a flush hook, so all of a weapon's
/// GUI commands for a tick leave the engine in one batch.
/// </summary>
static class GuiScriptBindings
{
    /// <summary>
    /// Each call runs the prelude in this engine alone, so every engine gets its own control
    /// registry, profiles, dirty set and animation queues. Control names only replace one another
    /// within a single engine.
    /// </summary>
    public static void Install(TaldeZa.Engines.JsEngine engine)
    {
        // The prelude captures globalThis.__guiHost and then deletes it, so the host object must
        // be set on the engine before this runs; a second run in the same engine would find it
        // gone. Loading also calls __registerFlushHook, and later calls use __enqueueCommand,
        // __screenw and __screenh, so those globals must exist by the time each is reached.
        engine.Execute(Prelude);
    }

    /// <summary>
    /// Called once per frame, before <c>onUpdate</c>: advances every
    /// running tween, fires the callbacks of ones that finished within the
    /// step, and settles their promises as each one's owner. Microtasks are
    /// drained after every settlement, so code after an awaited animate()
    /// resumes before the next tween settles — the script-level analogue of
    /// await sleep().
    /// </summary>
    public static void StepAnimations(TaldeZa.Engines.JsEngine engine, double deltaSeconds)
    {
        // Stays false unless the step reports queued settles. A failing step forces it to true in
        // the catch, so tweens that finished during that step still settle this frame.
        var more = false;
        // Declared outside the try so the step call and every settle pass reuse one variable. Each
        // read follows an assignment in the same block, so it is never read before being assigned.
        // The pattern test reads null and any non-bool result as false.
        object? result;
        // An exception caught here can be the first collected tween callback error, which
        // __guiAnimStep rethrows only after every live tween has stepped. By the time the catch
        // runs, all tween positions for this frame are already written to the pending batch. The
        // step empties its error list before throwing, so the same error is not rethrown on the
        // next frame. Logging instead of propagating keeps the caller's frame going.
        try
        {
            // deltaSeconds is spent on a tween's delay first, and only the leftover advances it.
            // With delay 0.1 and a step of 0.25, the tween begins this frame and moves 0.15 s in.
            // Callback errors are collected while every tween steps, and only the first is
            // rethrown afterwards, so one failing onupdate never stops the others from advancing.
            result = engine.CallGlobal("__guiAnimStep", deltaSeconds);
            // Any result that is not a bool reads as "nothing to settle".
            more = result is bool b && b;
        }
        catch (Exception e) { Console.WriteLine($"[gui] animation callback failed: {e.Message}"); more = true; }

        // The loop ends only when a settle call returns false, which happens once the settle queue
        // is empty. Each settle call removes its entry before anything in it can throw, so a
        // failing oncomplete still shrinks the queue and cannot make the loop spin. Entries queued
        // while microtasks drain, such as a continuation cancelling another animation, are settled
        // in this same loop rather than next frame.
        while (more)
        {
            // The try/catch/finally wraps a single pass. One failing settle therefore costs only
            // that pass, and the context is cleared before the next pass begins. Trace for two
            // tweens that finish in the same frame: the step returns true. Pass one settles the
            // first tween and gets true, drains, then clears. Pass two settles the second and gets
            // true, drains, then clears. Pass three finds the queue empty and gets false, still
            // drains and clears, and the loop then exits. That makes three settle calls and three
            // clears for two animations.
            try
            {
                // Settles exactly one finished animation per call. It sets that animation's owner
                // key and name and leaves them set, so the microtasks drained next run as that
                // script. The finally clears them after every pass, including failed ones, so the
                // next owner or onUpdate never inherits them.
                result = engine.CallGlobal("__guiAnimSettle");
                // True means an entry was settled and there may be more. False means the queue was
                // empty.
                more = result is bool b && b;
                // Draining after each settlement, not once at the end, lets code after an awaited
                // animate() run before the next animation settles, under the owner context the
                // settle just set. Drain errors land in the same catch as oncomplete errors.
                engine.DrainMicrotasks();
            }
            catch (Exception e)
            {
                // Reached both for an oncomplete that threw and for a continuation that failed
                // while draining. In both cases the promise has already been resolved, so awaiting
                // code was not left hanging.
                Console.WriteLine($"[gui] animation oncomplete failed: {e.Message}");
                // After an exception it is unknown whether more entries are waiting. Another pass
                // is cheap: on an empty queue the settle returns false and the loop ends.
                more = true;
            }
            finally { engine.CallGlobal("__clearScriptContext"); }
        }
    }

    /// <summary>
    /// Evaluated once, while the static Prelude field is initialised, so the defaults baked into
    /// the script are whatever PlayerColors.Default held at that moment. The serialized string
    /// array is spliced in as a JavaScript array literal. actor.colors copies it and reads slots 0
    /// to 4 from it, so it needs at least five entries in the slot order the prelude names.
    /// </summary>
    private static string DefaultColorsJs() =>
        System.Text.Json.JsonSerializer.Serialize(RalmeRen.Players.PlayerColors.Default.ToStrings());

    /// <summary>
    /// This is a C# verbatim string. Inside it, a JavaScript double quote must be written as two
    /// double quotes, because a single one ends the C# literal. A backslash passes through
    /// unchanged, so \' in animateCtrl reaches JavaScript as an escaped quote. The only C# spliced
    /// into the script is the DefaultColorsJs() concatenation; everything else is sent to the
    /// engine exactly as written.
    /// </summary>
    private static readonly string Prelude = @"
        (function () {
            const host = globalThis.__guiHost;
            delete globalThis.__guiHost;

            const registry = new Map();   // name -> state
            const created = [];           // states awaiting guicreate, in ctor order
            const dirty = new Set();      // states with buffered property writes

            const EVENTS = new Set(['onAction', 'onTextChanged', 'onClick', 'onCloseQuery']);
            // on()-style events, synthesized host-side from Gum's cursor each
            // frame (GuiManager.PollPointerEvents). Args arrive as JSON:
            // button events {button,x,y}, moves {x,y}, wheel {delta,x,y} —
            // x/y relative to the control's top-left.
            const MOUSE_EVENTS = new Set([
                'click', 'doubleclick', 'mousedown', 'mouseup',
                'mousemove', 'mouseenter', 'mouseleave', 'mousewheel',
            ]);
            // Keyboard events fire on the focused control (and bubble to its
            // script-control ancestors). Args arrive as JSON: {key, shift,
            // control} — key uses the same names as the keydown() global.
            const KEY_EVENTS = new Set(['keydown', 'keyup']);
            // User-driven value changes of the form controls (checkbox,
            // radio, slider, dropdown, tabs, multiline). Args arrive as
            // JSON, shaped per control kind.
            const CHANGE_EVENTS = new Set(['change']);
            // A single-line textedit's Enter (iOS: the keyboard's Return).
            // Arg arrives as JSON: {text}.
            const SUBMIT_EVENTS = new Set(['submit']);
            // Per-finger touch events (GuiManager.PollTouchEvents): a finger
            // stays with the control it started on until lifted. Args arrive
            // as JSON: {id, x, y, screenx, screeny}.
            const TOUCH_EVENTS = new Set(['touchstart', 'touchmove', 'touchend']);
            // Kinds that take `active` (enable/disable) and skinrectdisabled.
            const DISABLE_KINDS = new Set(['button', 'textedit', 'password', 'multiline']);
            const PROPS = {
                x: 'number', y: 'number', width: 'number', height: 'number',
                alpha: 'number', fontsize: 'number', scale: 'number',
                bordersize: 'number', borderradius: 'number', skinborder: 'number',
                visible: 'boolean', canmove: 'boolean', canresize: 'boolean',
                canclose: 'boolean', closequery: 'boolean',
                password: 'boolean',
                text: 'string', placeholder: 'string',
                image: 'string', imagerect: 'string', tint: 'string',
                color: 'string', bordercolor: 'string',
                font: 'string', style: 'string',
                skin: 'string', skinrect: 'string',
                skinrecthover: 'string', skinrectpressed: 'string', skinrectdisabled: 'string',
                active: 'boolean',
                virtualwidth: 'number', virtualheight: 'number', stretchmode: 'string',
                scaleskins: 'boolean', interactive: 'boolean',
                checked: 'boolean', readonly: 'boolean', group: 'string',
                min: 'number', max: 'number', value: 'number', step: 'number',
                selected: 'number',
                items: 'array', tabs: 'array',
                syntax: 'string', tabsize: 'number', autoindent: 'boolean',
                softtabs: 'boolean', wrap: 'boolean', linenumbers: 'boolean',
            };
            // Code-editor props, multiline only. `code` is a shorthand that
            // expands to the others here, so the host never sees it.
            const CODE_PROPS = new Set(['syntax', 'syntaxcolors', 'tabsize', 'autoindent',
                'softtabs', 'wrap', 'linenumbers', 'code']);
            const SYNTAXES = new Set(['none', 'js', 'ts', 'json']);
            const SYNTAX_TOKENS = new Set(['default', 'keyword', 'string', 'number', 'comment',
                'literal', 'property', 'punctuation', 'regex']);
            // What `code = 'js'` turns on, and `code = false` turns back off.
            function codeProps(syntax) {
                const on = syntax !== false;
                return { syntax: on ? syntax : 'none', autoindent: on, softtabs: on,
                         wrap: !on, linenumbers: on };
            }
            // List props per kind, and the add/clear methods that edit them.
            // The script side owns these lists (the host never edits them),
            // so reads come from here rather than the host.
            const LIST_PROPS = { dropdown: 'items', tabs: 'tabs' };
            const LIST_METHODS = {
                dropdown: { add: 'additem', clear: 'clearitems' },
                tabs: { add: 'addtab', clear: 'cleartabs' },
            };

            function stringList(prop, value) {
                if (!Array.isArray(value))
                    throw new TypeError(prop + ' must be an array of strings');
                for (const v of value)
                    if (typeof v !== 'string')
                        throw new TypeError(prop + ' must be an array of strings');
                return value.slice();
            }
            // GuiDrawingPanelCtrl: draw calls append ops to the pending
            // 'draw' array, so they ride the guiset batch in call order.
            // The pen (setcolor, setlinewidth, ...) lives here and is baked
            // into every op; the host keeps no pen state. Wire format:
            // GuiCanvas.Parse. Colors pack as r<<24|g<<16|b<<8|a.
            const BLEND_MODES = { alpha: 0, add: 1, erase: 2 };
            const RGBA_RE = /^\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*(\d{1,3})\s*)?$/;
            const STYLE_RE = /^[bic]*$/;
            function packColor(method, value) {
                const m = typeof value === 'string' ? RGBA_RE.exec(value) : null;
                const c = m ? [m[1], m[2], m[3], m[4] ?? '255'].map(Number) : null;
                if (!c || c.some(n => n > 255))
                    throw new TypeError(method + "" expects an 'r,g,b' or 'r,g,b,a' string (0-255)"");
                return ((c[0] << 24) | (c[1] << 16) | (c[2] << 8) | c[3]) >>> 0;
            }
            function drawNums(method, args, count, optional = 0) {
                for (let i = 0; i < count; i++) {
                    const v = args[i];
                    if (i >= count - optional && v === undefined) continue;
                    if (typeof v !== 'number' || !Number.isFinite(v))
                        throw new TypeError(method + ' expects finite numbers');
                }
            }
            function drawString(method, value, what) {
                if (typeof value !== 'string')
                    throw new TypeError(method + ' expects ' + what + ' as a string');
                return value;
            }
            function drawPoints(method, points, min) {
                if (!Array.isArray(points) || points.length % 2 !== 0 || points.length < min * 2)
                    throw new TypeError(method + ' expects an array of at least ' + min + ' x,y pairs');
                for (const v of points)
                    if (typeof v !== 'number' || !Number.isFinite(v))
                        throw new TypeError(method + ' points must be finite numbers');
                return points.slice();
            }
            function newPen() {
                return { color: 0xFFFFFFFF, imagecolor: 0xFFFFFFFF, linewidth: 1, blend: 0,
                         font: '', fontsize: 16, style: '' };
            }
            function pushDraw(state, op) {
                if (state.destroyed)
                    throw new Error(""gui control '"" + state.name + ""' was destroyed"");
                const pending = state.pending.draw;
                if (Array.isArray(pending)) pending.push(op);
                else setPending(state, 'draw', [op]);
            }
            // name -> (state, ...args) => void
            const DRAW_METHODS = {
                setcolor(state, rgba) { state.pen.color = packColor('setcolor', rgba); },
                setimagecolor(state, rgba) { state.pen.imagecolor = packColor('setimagecolor', rgba); },
                setlinewidth(state, w) {
                    if (typeof w !== 'number' || !(w > 0) || !Number.isFinite(w))
                        throw new TypeError('setlinewidth expects a positive number');
                    state.pen.linewidth = w;
                },
                setblendmode(state, mode) {
                    if (!(mode in BLEND_MODES))
                        throw new TypeError(""setblendmode expects 'alpha', 'add' or 'erase'"");
                    state.pen.blend = BLEND_MODES[mode];
                },
                setfont(state, family, size, style) {
                    drawString('setfont', family, 'the font family');
                    if (size !== undefined && (typeof size !== 'number' || !(size > 0) || !Number.isFinite(size)))
                        throw new TypeError('setfont expects a positive font size');
                    if (style !== undefined && (typeof style !== 'string' || !STYLE_RE.test(style)))
                        throw new TypeError(""setfont style takes the letters 'b', 'i' and 'c'"");
                    state.pen.font = family;
                    if (size !== undefined) state.pen.fontsize = size;
                    if (style !== undefined) state.pen.style = style;
                },
                // Graal semantics: a clear wipes everything drawn before
                // it, so ops still pending this tick are simply dropped.
                clearall(state) {
                    if (state.destroyed)
                        throw new Error(""gui control '"" + state.name + ""' was destroyed"");
                    setPending(state, 'draw', [['clearall']]);
                },
                clearrectangle(state, ...a) {
                    drawNums('clearrectangle', a, 4);
                    pushDraw(state, ['clear', a[0], a[1], a[2], a[3]]);
                },
                drawimage(state, x, y, img) {
                    drawNums('drawimage', [x, y], 2);
                    drawString('drawimage', img, 'the image name');
                    pushDraw(state, ['img', img, x, y, -1, -1, 0, 0, -1, -1, state.pen.imagecolor, state.pen.blend]);
                },
                drawimagerectangle(state, x, y, img, sx, sy, sw, sh) {
                    drawNums('drawimagerectangle', [x, y, sx, sy, sw, sh], 6);
                    drawString('drawimagerectangle', img, 'the image name');
                    pushDraw(state, ['img', img, x, y, -1, -1, sx, sy, sw, sh, state.pen.imagecolor, state.pen.blend]);
                },
                drawimagestretched(state, x, y, w, h, img, sx, sy, sw, sh) {
                    drawNums('drawimagestretched', [x, y, w, h], 4);
                    drawString('drawimagestretched', img, 'the image name');
                    // No source rect = the whole image.
                    const src = sx === undefined ? [0, 0, -1, -1] : [sx, sy, sw, sh];
                    drawNums('drawimagestretched', src, 4);
                    pushDraw(state, ['img', img, x, y, w, h, ...src, state.pen.imagecolor, state.pen.blend]);
                },
                drawpixel(state, ...a) {
                    drawNums('drawpixel', a, 2);
                    pushDraw(state, ['pixel', a[0], a[1], state.pen.color, state.pen.blend]);
                },
                drawline(state, ...a) {
                    drawNums('drawline', a, 5, 1);
                    if (a[4] !== undefined && !(a[4] > 0))
                        throw new TypeError('drawline width must be positive');
                    pushDraw(state, ['line', a[0], a[1], a[2], a[3], a[4] ?? state.pen.linewidth,
                        state.pen.color, state.pen.blend]);
                },
                drawrect(state, ...a) {
                    drawNums('drawrect', a, 4);
                    pushDraw(state, ['rect', a[0], a[1], a[2], a[3], state.pen.linewidth, state.pen.color, state.pen.blend]);
                },
                fillrect(state, ...a) {
                    drawNums('fillrect', a, 4);
                    pushDraw(state, ['fillrect', a[0], a[1], a[2], a[3], state.pen.color, state.pen.blend]);
                },
                drawcircle(state, ...a) {
                    drawNums('drawcircle', a, 3);
                    pushDraw(state, ['ellipse', a[0], a[1], a[2], a[2], state.pen.linewidth, state.pen.color, state.pen.blend]);
                },
                fillcircle(state, ...a) {
                    drawNums('fillcircle', a, 3);
                    pushDraw(state, ['fillellipse', a[0], a[1], a[2], a[2], state.pen.color, state.pen.blend]);
                },
                drawellipse(state, ...a) {
                    drawNums('drawellipse', a, 4);
                    pushDraw(state, ['ellipse', a[0], a[1], a[2], a[3], state.pen.linewidth, state.pen.color, state.pen.blend]);
                },
                fillellipse(state, ...a) {
                    drawNums('fillellipse', a, 4);
                    pushDraw(state, ['fillellipse', a[0], a[1], a[2], a[3], state.pen.color, state.pen.blend]);
                },
                drawpolygon(state, points) {
                    pushDraw(state, ['poly', drawPoints('drawpolygon', points, 2), state.pen.linewidth,
                        state.pen.color, state.pen.blend]);
                },
                fillpolygon(state, points) {
                    pushDraw(state, ['fillpoly', drawPoints('fillpolygon', points, 3), state.pen.color, state.pen.blend]);
                },
                drawtext(state, x, y, text) {
                    drawNums('drawtext', [x, y], 2);
                    drawString('drawtext', text, 'the text');
                    pushDraw(state, ['text', x, y, text, state.pen.font, state.pen.fontsize, state.pen.style,
                        state.pen.color, state.pen.blend]);
                },
            };
            const STRETCH_MODES = new Set(['stretch', 'fit', 'fill']);
            // Kinds with an editable text box (readonly, selection).
            const TEXT_KINDS = new Set(['textedit', 'multiline']);

            // GuiControlProfile: named style sets any control can reference
            // by name. Only look props; mirrors GuiManager.StyleProps, which
            // treats a null write as 'back to the control default'.
            const PROFILE_PROPS = new Set([
                'font', 'fontsize', 'style', 'color', 'bordercolor', 'bordersize', 'borderradius',
                'skin', 'skinrect', 'skinborder', 'skinrecthover', 'skinrectpressed', 'skinrectdisabled', 'tint', 'alpha',
            ]);
            const profiles = new Map();         // name -> { name, owner, props, proxy }
            const profileNames = new WeakMap(); // profile proxy -> name (ctrl.profile = p)

            // GuiImageCtrl.actor fields: the control draws this gani instead
            // of its image once any is set. dir takes a name or Graal's 0-3.
            // attr/aniParams feed ATTR/PARAM sprites; player mirrors a live
            // character's look (head, body, colors, attrs) under the fields
            // the script sets itself.
            const ACTOR_PROPS = {
                ani: 'string', head: 'string', body: 'string',
                colors: 'colors', dir: 'dir', x: 'number', y: 'number',
                attr: 'attr', aniParams: 'params', player: 'player',
            };
            const MAX_ACTOR_PARAMS = 16;   // same cap as setAni (AniParamsRules)
            const EMPTY_ATTR = Object.freeze({}), EMPTY_PARAMS = Object.freeze([]);
            function deepFreeze(value) {
                if (value !== null && typeof value === 'object') {
                    for (const key of Object.keys(value)) deepFreeze(value[key]);
                    Object.freeze(value);
                }
                return value;
            }
            // A JSON round trip: the host gets plain data, reads get a copy
            // the script can't mutate behind the actor's back.
            function jsonCopy(prop, value) {
                let json;
                try { json = JSON.stringify(value); } catch (e) { json = undefined; }
                if (json === undefined)
                    throw new TypeError('actor.' + prop + ' must be JSON-serializable');
                return deepFreeze(JSON.parse(json));
            }
            const DIR_NAMES = ['up', 'left', 'down', 'right'];
            // Same defaults and slot order as player.colors (skin, coat,
            // sleeves, shoes, belt).
            const DEFAULT_COLORS = " + DefaultColorsJs() + @";
            const COLOR_RE = /^\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*$/;

            function isColor(value) {
                return typeof value === 'string' && COLOR_RE.test(value)
                    && value.split(',').every(n => Number(n) <= 255);
            }

            function actorValue(prop, value) {
                const type = ACTOR_PROPS[prop];
                if (type === 'colors') {
                    if (!Array.isArray(value) && !(value && typeof value.length === 'number'))
                        throw new TypeError(""actor.colors must be an array of 'r,g,b' strings"");
                    const result = DEFAULT_COLORS.slice();
                    for (let i = 0; i < 5 && i < value.length; i++) {
                        if (value[i] == null) continue;
                        if (!isColor(value[i]))
                            throw new TypeError(""actor.colors["" + i + ""] must be an 'r,g,b' string"");
                        result[i] = value[i];
                    }
                    return result;
                }
                if (type === 'dir') {
                    if (typeof value === 'number' && DIR_NAMES[value] !== undefined) return DIR_NAMES[value];
                    if (DIR_NAMES.includes(value)) return value;
                    throw new TypeError(""actor.dir must be 'up', 'left', 'down', 'right' or 0-3"");
                }
                if (type === 'attr') {
                    if (value == null) return EMPTY_ATTR;
                    if (typeof value !== 'object' || Array.isArray(value))
                        throw new TypeError('actor.attr must be an object or null');
                    return jsonCopy(prop, value);
                }
                if (type === 'params') {
                    if (value == null) return EMPTY_PARAMS;
                    if (!Array.isArray(value))
                        throw new TypeError('actor.aniParams must be an array or null');
                    if (value.length > MAX_ACTOR_PARAMS)
                        throw new TypeError('actor.aniParams takes at most ' + MAX_ACTOR_PARAMS + ' values');
                    return jsonCopy(prop, value);
                }
                if (type === 'player') {
                    if (value == null) return null;
                    const ref = (typeof value === 'object' || typeof value === 'function')
                        ? globalThis.__charRefs?.get(value) : undefined;
                    if (!ref)
                        throw new TypeError('actor.player must be a player or NPC handle (or null)');
                    return { npc: ref.npc, id: ref.id };
                }
                if (typeof value !== type)
                    throw new TypeError('actor.' + prop + ' must be a ' + type);
                return value;
            }

            // The ctrl.actor sub-object. Writes merge into one pending
            // 'actor' object so they ride the control's guiset batch; a
            // write after a same-tick clear (pending null) starts over from
            // the defaults via reset.
            function makeActorProxy(state) {
                // actor.colors reads as an array whose index writes update
                // the actor (pic.actor.colors[1] = '255,0,0').
                function colorsArray(current) {
                    return new Proxy(current, {
                        set(target, index, value) {
                            if (typeof index !== 'string' || !/^[0-4]$/.test(index))
                                return false;
                            if (!isColor(value))
                                throw new TypeError(""actor.colors["" + index + ""] must be an 'r,g,b' string"");
                            target[index] = value;
                            actor.colors = target.slice();
                            return true;
                        },
                    });
                }
                function currentColors() {
                    const pending = state.pending.actor;
                    if (pending && pending.colors) return pending.colors.slice();
                    if (pending !== null && !(pending && pending.reset) && state.flushed && !state.destroyed) {
                        const value = host.get(state.name, 'actor.colors');
                        if (value !== null) return String(value).split(';');
                    }
                    return DEFAULT_COLORS.slice();
                }
                // attr/aniParams read back as the actor's own (frozen) values.
                function currentJson(prop, empty) {
                    const pending = state.pending.actor;
                    if (pending && prop in pending) return pending[prop];
                    if (pending !== null && !(pending && pending.reset) && state.flushed && !state.destroyed) {
                        const json = host.get(state.name, 'actor.' + prop);
                        if (json) return deepFreeze(JSON.parse(json));
                    }
                    return empty;
                }
                const actor = new Proxy({}, {
                    get(_, prop) {
                        if (typeof prop !== 'string' || !(prop in ACTOR_PROPS)) return undefined;
                        if (prop === 'colors') return colorsArray(currentColors());
                        if (prop === 'attr') return currentJson('attr', EMPTY_ATTR);
                        if (prop === 'aniParams') return currentJson('aniParams', EMPTY_PARAMS);
                        if (prop === 'player') return state.actorPlayer ?? null;
                        const pending = state.pending.actor;
                        if (pending === null) return undefined;
                        if (pending && prop in pending) return pending[prop];
                        if (!(pending && pending.reset) && state.flushed && !state.destroyed) {
                            const value = host.get(state.name, 'actor.' + prop);
                            if (value !== null) return value;
                        }
                        // Not created yet, not flushed, or reset this tick:
                        // the defaults a write would start from.
                        if (prop === 'ani') return 'idle';
                        if (prop === 'dir') return 'down';
                        if (prop === 'x' || prop === 'y') return 0;
                        return '';
                    },
                    set(_, prop, value) {
                        if (typeof prop !== 'string' || !(prop in ACTOR_PROPS))
                            return false;   // unknown prop: TypeError in module code
                        const v = actorValue(prop, value);
                        const prev = state.pending.actor;
                        if (prev === null) state.actorPlayer = null;   // starting over
                        if (prop === 'player') state.actorPlayer = v ? value : null;
                        const base = prev === null ? { reset: true } : (prev ?? {});
                        setPending(state, 'actor', { ...base, [prop]: v });
                        return true;
                    },
                });
                return actor;
            }

            function parsePair(prop, value) {
                const m = /^\s*(-?\d+(?:\.\d+)?)\s*,\s*(-?\d+(?:\.\d+)?)\s*$/.exec(String(value));
                if (!m) throw new TypeError(prop + "" must be an 'a,b' string"");
                return [Number(m[1]), Number(m[2])];
            }

            function setPending(state, prop, value) {
                if (state.destroyed)
                    throw new Error(""gui control '"" + state.name + ""' was destroyed"");
                state.pending[prop] = value;
                dirty.add(state);
                if (state.anims.size > 0) releaseScriptWrite(state, prop);
            }

            function checkProfileProp(prop, value) {
                if (typeof prop !== 'string' || !PROFILE_PROPS.has(prop))
                    throw new TypeError(""'"" + String(prop) + ""' is not a GUI profile property"");
                if (typeof value !== PROPS[prop])
                    throw new TypeError('profile.' + prop + ' must be a ' + PROPS[prop]);
            }

            // Brings a control's profile-supplied writes in line with its
            // profile: profile keys the script never set explicitly are sent
            // when they changed, and keys it no longer gets are reset
            // host-side (null). An undefined profile supplies nothing until
            // it is defined.
            function resolveProfile(state) {
                if (state.destroyed) return;
                const def = state.profile ? profiles.get(state.profile) : undefined;
                const next = new Map();
                if (def) {
                    for (const [k, v] of Object.entries(def.props)) {
                        if (state.explicit.has(k)) continue;
                        next.set(k, v);
                        if (state.applied.get(k) !== v) setPending(state, k, v);
                    }
                }
                for (const k of state.applied.keys())
                    if (!next.has(k)) setPending(state, k, null);
                state.applied = next;
            }

            function resolveDependents(profileName) {
                for (const state of registry.values())
                    if (state.profile === profileName) resolveProfile(state);
            }

            function makeProfile(name, props) {
                if (typeof name !== 'string' || name.length === 0)
                    throw new TypeError('profile name must be a non-empty string');
                const values = Object.create(null);
                if (props != null) {
                    if (typeof props !== 'object')
                        throw new TypeError('profile props must be an object');
                    for (const [k, v] of Object.entries(props)) {
                        checkProfileProp(k, v);
                        values[k] = v;
                    }
                }
                const def = {
                    name, props: values, destroyed: false,
                    owner: globalThis.__currentWeapon ?? globalThis.__currentScriptKey ?? null,
                };
                const proxy = new Proxy({}, {
                    get(_, prop) {
                        if (prop === 'name') return name;
                        if (prop === 'destroy') return () => destroyProfile(def);
                        if (typeof prop === 'string' && PROFILE_PROPS.has(prop)) return def.props[prop];
                        return undefined;
                    },
                    set(_, prop, value) {
                        if (def.destroyed)
                            throw new Error(""gui profile '"" + name + ""' was destroyed"");
                        if (value === null || value === undefined) {
                            if (typeof prop !== 'string' || !PROFILE_PROPS.has(prop)) return false;
                            delete def.props[prop];
                        } else {
                            checkProfileProp(prop, value);
                            def.props[prop] = value;
                        }
                        if (profiles.get(name) === def) resolveDependents(name);
                        return true;
                    },
                    deleteProperty(_, prop) {
                        if (typeof prop !== 'string' || !PROFILE_PROPS.has(prop)) return true;
                        delete def.props[prop];
                        if (!def.destroyed && profiles.get(name) === def) resolveDependents(name);
                        return true;
                    },
                    has(_, prop) { return prop === 'name' || prop in def.props; },
                    ownKeys() { return Object.keys(def.props); },
                    getOwnPropertyDescriptor(_, prop) {
                        return prop in def.props
                            ? { value: def.props[prop], enumerable: true, configurable: true, writable: true }
                            : undefined;
                    },
                });
                def.proxy = proxy;
                profileNames.set(proxy, name);
                // Graal semantics: redefining a name replaces the old profile.
                const prev = profiles.get(name);
                if (prev) prev.destroyed = true;
                profiles.set(name, def);
                resolveDependents(name);
                return proxy;
            }

            // Controls keep their profile name, so a later definition (e.g.
            // the owning weapon's hot reload) applies to them again.
            function destroyProfile(def) {
                if (def.destroyed) return;
                def.destroyed = true;
                if (profiles.get(def.name) !== def) return;
                profiles.delete(def.name);
                resolveDependents(def.name);
            }

            function destroyCtrl(state) {
                if (state.destroyed) return;
                state.destroyed = true;
                dirty.delete(state);
                for (const tw of [...state.anims]) endImpl(tw, false);
                if (registry.get(state.name) === state) registry.delete(state.name);
                if (globalThis[state.name] === state.proxy) delete globalThis[state.name];
                if (state.flushed) __enqueueCommand('guidestroy', [state.name]);
                // Not flushed yet: the pending creation is simply skipped by the hook.
            }

            function makeCtrl(name, kind) {
                if (typeof name !== 'string' || name.length === 0)
                    throw new TypeError('control name must be a non-empty string');
                if (name === 'GameControl')
                    throw new TypeError(""'GameControl' is a reserved name"");

                // Graal semantics: re-creating a name replaces the old control.
                const prev = registry.get(name);
                if (prev) destroyCtrl(prev);

                const state = {
                    name, kind,
                    pending: Object.create(null),   // buffered writes (read-your-writes)
                    handlers: Object.create(null),
                    listeners: Object.create(null), // event -> [fn, ...] (on/off)
                    listened: new Set(),            // events announced to the host
                    proxy: null,
                    destroyed: false,
                    flushed: false,                 // guicreate delivered to the host?
                    list: [],                       // dropdown items / tab captions
                    profile: null,                  // GuiControlProfile name, or null
                    explicit: new Set(),            // style props the script set directly
                    anims: new Set(),               // running tweens on this control
                    parentState: null,              // addControl parent (null = root)
                    applied: new Map(),             // prop -> value the profile supplied
                    pen: kind === 'drawing' ? newPen() : null,   // drawing panels' pen
                    // __currentWeapon only exists around module loads; event
                    // handlers (onUpdate etc.) run under the script invoker,
                    // which sets __currentScriptKey instead. For weapons,
                    // ganis and NPCs the two hold the same registration key,
                    // so either one is the owner for unload sweeps and for
                    // restoring context in __dispatchGuiEvent.
                    owner: globalThis.__currentWeapon ?? globalThis.__currentScriptKey ?? null,
                };
                registry.set(name, state);
                created.push(state);

                const proxy = new Proxy({}, {
                    get(_, prop) {
                        if (prop === 'name') return name;
                        if (prop === 'show') return () => setPending(state, 'visible', true);
                        if (prop === 'hide') return () => setPending(state, 'visible', false);
                        // Rides the guiset batch as a flag; the host applies
                        // it after every other write so it always follows a
                        // same-tick parent change.
                        if (prop === 'bringtofront') return () => setPending(state, 'bringtofront', true);
                        // Same flag shape: applied after the batch's other
                        // writes, so a control shown this tick can take focus.
                        if (prop === 'makefirstresponder') return (focus = true) => setPending(state, 'focus', !!focus);
                        // Live host read: does this control hold keyboard focus
                        // right now? A same-tick makefirstresponder isn't
                        // applied until the batch flushes.
                        if (prop === 'isfirstresponder')
                            return () => state.flushed && !state.destroyed && host.focused() === name;
                        if (prop === 'destroy') return () => destroyCtrl(state);
                        if (prop === 'animate') return (props, opts) => animateCtrl(state, props, opts);
                        if (prop === 'stopanimations') return (finish = false) => stopCtrlAnimations(state, !!finish);
                        if (prop === 'on') return (event, fn) => {
                            if (!MOUSE_EVENTS.has(event) && !KEY_EVENTS.has(event) && !CHANGE_EVENTS.has(event) && !TOUCH_EVENTS.has(event) && !SUBMIT_EVENTS.has(event))
                                throw new TypeError(""unknown gui event '"" + String(event) + ""'"");
                            if (typeof fn !== 'function')
                                throw new TypeError('listener must be a function');
                            (state.listeners[event] ??= []).push(fn);
                            if (!state.listened.has(event)) {
                                state.listened.add(event);
                                // The host only synthesizes events a control
                                // asked for; piggybacks on the guiset batch so
                                // it always lands after the guicreate.
                                setPending(state, 'listen', [...state.listened]);
                            }
                            return state.proxy;
                        };
                        if (prop === 'off') return (event, fn) => {
                            const arr = state.listeners[event];
                            if (arr) state.listeners[event] = fn ? arr.filter(f => f !== fn) : [];
                        };
                        if (prop === 'addControl') return (child) => {
                            const childState = child ? registry.get(child.name) : undefined;
                            if (!childState) throw new TypeError('addControl expects a Gui*Ctrl');
                            childState.parentState = state;
                            setPending(childState, 'parent', name);
                        };
                        if (EVENTS.has(prop)) return state.handlers[prop];
                        if (kind === 'drawing' && typeof prop === 'string' && Object.prototype.hasOwnProperty.call(DRAW_METHODS, prop)) {
                            const method = DRAW_METHODS[prop];
                            return (...args) => { method(state, ...args); };
                        }
                        // The pending op queue is transport, not a property.
                        if (prop === 'draw') return undefined;
                        if (prop === 'profile') return state.profile ?? '';
                        if (prop === LIST_PROPS[kind]) return state.list.slice();
                        const listMethods = LIST_METHODS[kind];
                        if (listMethods && prop === listMethods.add) return (text) => {
                            if (typeof text !== 'string')
                                throw new TypeError(prop + ' expects a string');
                            state.list.push(text);
                            setPending(state, LIST_PROPS[kind], state.list.slice());
                        };
                        if (listMethods && prop === listMethods.clear) return () => {
                            state.list = [];
                            setPending(state, LIST_PROPS[kind], []);
                        };
                        // Text selection: rides the guiset batch; the host
                        // applies it after text and focus writes, clamped to
                        // the text. Reads (selectionstart/end, selectedtext)
                        // are live host reads below.
                        if (TEXT_KINDS.has(kind) && prop === 'setselection') return (start, end) => {
                            if (typeof start !== 'number' || typeof end !== 'number')
                                throw new TypeError('setselection expects (start, end) numbers');
                            setPending(state, 'selection', [start, end]);
                        };
                        if (TEXT_KINDS.has(kind) && prop === 'selectall')
                            return () => setPending(state, 'selection', 'all');
                        // A collapsed selection: the host puts the caret on
                        // it. Read back through the live cursorpos.
                        if (TEXT_KINDS.has(kind) && prop === 'setcursorpos') return (pos) => {
                            if (typeof pos !== 'number')
                                throw new TypeError('setcursorpos expects a number');
                            setPending(state, 'selection', [pos, pos]);
                        };
                        if (prop === 'actor' && kind === 'image')
                            return state.actorProxy ??= makeActorProxy(state);
                        if (CODE_PROPS.has(prop) && kind !== 'multiline') return undefined;
                        // Reads back as the highlighting language, or false without one.
                        if (prop === 'code') {
                            const syntax = proxy.syntax ?? 'none';
                            return syntax !== 'none' ? syntax : false;
                        }
                        // The host answers with JSON; pending holds the object.
                        if (prop === 'syntaxcolors' && !('syntaxcolors' in state.pending)
                            && state.flushed && !state.destroyed) {
                            const json = host.get(name, prop);
                            return json ? JSON.parse(json) : {};
                        }
                        if (typeof prop !== 'string') return undefined;
                        if (prop in state.pending) return state.pending[prop];
                        if (state.flushed && !state.destroyed) {
                            const value = host.get(name, prop);   // live read from Gum
                            return value === null ? undefined : value;
                        }
                        return undefined;
                    },
                    set(_, prop, value) {
                        if (state.destroyed)
                            throw new Error(""gui control '"" + name + ""' was destroyed"");
                        if (EVENTS.has(prop)) {
                            if (value != null && typeof value !== 'function')
                                throw new TypeError(String(prop) + ' must be a function');
                            state.handlers[prop] = value;
                            return true;
                        }
                        if (prop === 'position') {
                            const [x, y] = parsePair(prop, value);
                            setPending(state, 'x', x);
                            setPending(state, 'y', y);
                            return true;
                        }
                        if (prop === 'actor' && kind === 'image') {
                            // null: back to the plain image. An object sets
                            // the whole actor; unspecified fields default.
                            if (value === null || value === undefined) {
                                state.actorPlayer = null;
                                setPending(state, 'actor', null);
                                return true;
                            }
                            if (typeof value !== 'object')
                                throw new TypeError('actor must be an object or null');
                            const next = { reset: true };
                            for (const [k, v] of Object.entries(value)) {
                                if (!(k in ACTOR_PROPS))
                                    throw new TypeError(""unknown actor property '"" + k + ""'"");
                                next[k] = actorValue(k, v);
                            }
                            state.actorPlayer = next.player ? value.player : null;
                            setPending(state, 'actor', next);
                            return true;
                        }
                        if (prop === 'virtualextent' && kind === 'stretch') {
                            const [w, h] = parsePair(prop, value);
                            setPending(state, 'virtualwidth', w);
                            setPending(state, 'virtualheight', h);
                            return true;
                        }
                        if (prop === 'profile') {
                            // A name, a GuiControlProfile, or ''/null to detach.
                            let profileName;
                            if (value === null || value === undefined || value === '') profileName = null;
                            else if (typeof value === 'string') profileName = value;
                            else if (profileNames.has(value)) profileName = profileNames.get(value);
                            else throw new TypeError('profile must be a profile name or a GuiControlProfile');
                            state.profile = profileName;
                            resolveProfile(state);
                            return true;
                        }
                        if (prop === 'range' && kind === 'slider') {
                            const [min, max] = parsePair(prop, value);
                            setPending(state, 'min', min);
                            setPending(state, 'max', max);
                            return true;
                        }
                        if (prop === LIST_PROPS[kind]) {
                            state.list = stringList(prop, value);
                            setPending(state, prop, state.list.slice());
                            return true;
                        }
                        if (CODE_PROPS.has(prop)) {
                            if (kind !== 'multiline') return false;   // unknown prop elsewhere
                            if (prop === 'code') {
                                if (value !== false && !SYNTAXES.has(value))
                                    throw new TypeError(""code must be false, 'js', 'ts' or 'json'"");
                                for (const [k, v] of Object.entries(codeProps(value === 'none' ? false : value)))
                                    setPending(state, k, v);
                                return true;
                            }
                            if (prop === 'syntax' && !SYNTAXES.has(value))
                                throw new TypeError(""syntax must be 'none', 'js', 'ts' or 'json'"");
                            if (prop === 'syntaxcolors') {
                                if (value === null || value === undefined) value = {};
                                if (typeof value !== 'object' || Array.isArray(value))
                                    throw new TypeError('syntaxcolors must be an object of token colors');
                                const colors = {};
                                for (const [k, v] of Object.entries(value)) {
                                    if (!SYNTAX_TOKENS.has(k))
                                        throw new TypeError(""unknown syntaxcolors token '"" + k + ""'"");
                                    if (typeof v !== 'string')
                                        throw new TypeError('syntaxcolors.' + k + "" must be an 'r,g,b[,a]' string"");
                                    colors[k] = v;
                                }
                                setPending(state, prop, colors);
                                return true;
                            }
                        }
                        if (prop === 'stretchmode' && !STRETCH_MODES.has(value))
                            throw new TypeError(""stretchmode must be 'stretch', 'fit' or 'fill'"");
                        if (prop === 'extent' || prop === 'clientextent') {
                            const [w, h] = parsePair(prop, value);
                            setPending(state, 'width', w);
                            setPending(state, 'height', h);
                            return true;
                        }
                        const type = PROPS[prop];
                        // List props were handled above for the kinds that
                        // have one; anywhere else they're unknown.
                        if (type === undefined || type === 'array')
                            return false;   // unknown prop: TypeError in module code
                        // Only buttons and text inputs can be disabled.
                        if (prop === 'active' && !DISABLE_KINDS.has(kind))
                            return false;
                        // interactive is tri-state: null goes back to
                        // inheriting from the parent.
                        if (prop === 'interactive' && value == null) {
                            setPending(state, prop, null);
                            return true;
                        }
                        if (typeof value !== type)
                            throw new TypeError(String(prop) + ' must be a ' + type);
                        setPending(state, prop, value);
                        // A direct write beats the profile for good.
                        if (PROFILE_PROPS.has(prop)) {
                            state.explicit.add(prop);
                            state.applied.delete(prop);
                        }
                        return true;
                    },
                });

                state.proxy = proxy;
                // Graal-style global addressing (Login_Window.hide()); never
                // shadow an existing global like `player`.
                if (!(name in globalThis)) globalThis[name] = proxy;
                return proxy;
            }

            globalThis.GuiWindowCtrl   = class GuiWindowCtrl   { constructor(name) { return makeCtrl(name, 'window'); } };
            globalThis.GuiButtonCtrl   = class GuiButtonCtrl   { constructor(name) { return makeCtrl(name, 'button'); } };
            globalThis.GuiTextCtrl     = class GuiTextCtrl     { constructor(name) { return makeCtrl(name, 'label'); } };
            globalThis.GuiTextEditCtrl = class GuiTextEditCtrl { constructor(name) { return makeCtrl(name, 'textedit'); } };
            globalThis.GuiPanelCtrl    = class GuiPanelCtrl    { constructor(name) { return makeCtrl(name, 'panel'); } };
            globalThis.GuiImageCtrl    = class GuiImageCtrl    { constructor(name) { return makeCtrl(name, 'image'); } };
            globalThis.GuiDrawingPanelCtrl = class GuiDrawingPanelCtrl { constructor(name) { return makeCtrl(name, 'drawing'); } };
            globalThis.GuiScrollCtrl   = class GuiScrollCtrl   { constructor(name) { return makeCtrl(name, 'scroll'); } };
            globalThis.GuiStretchCtrl  = class GuiStretchCtrl  { constructor(name) { return makeCtrl(name, 'stretch'); } };
            globalThis.GuiCheckboxCtrl      = class GuiCheckboxCtrl      { constructor(name) { return makeCtrl(name, 'checkbox'); } };
            globalThis.GuiRadioCtrl         = class GuiRadioCtrl         { constructor(name) { return makeCtrl(name, 'radio'); } };
            globalThis.GuiSliderCtrl        = class GuiSliderCtrl        { constructor(name) { return makeCtrl(name, 'slider'); } };
            globalThis.GuiDropDownCtrl      = class GuiDropDownCtrl      { constructor(name) { return makeCtrl(name, 'dropdown'); } };
            globalThis.GuiTabCtrl           = class GuiTabCtrl           { constructor(name) { return makeCtrl(name, 'tabs'); } };
            globalThis.GuiMultiLineTextCtrl = class GuiMultiLineTextCtrl { constructor(name) { return makeCtrl(name, 'multiline'); } };

            globalThis.GuiControlProfile = class GuiControlProfile {
                constructor(name, props) { return makeProfile(name, props); }
            };
            globalThis.findGuiProfile = function (name) {
                const def = profiles.get(name);
                return def ? def.proxy : undefined;
            };

            // The game screen itself, addressable as findobj('GameControl').
            // A pseudo-control with no registry entry and no host object:
            // addControl clears the child's parent, which the host resolves
            // to the Gum root — screen-level UI with no window chrome.
            const gameControl = new Proxy({}, {
                get(_, prop) {
                    if (prop === 'name') return 'GameControl';
                    if (prop === 'addControl') return (child) => {
                        const childState = child ? registry.get(child.name) : undefined;
                        if (!childState) throw new TypeError('addControl expects a Gui*Ctrl');
                        childState.parentState = null;
                        setPending(childState, 'parent', null);
                    };
                    // Live viewport size, for positioning bottom/right-anchored UI.
                    if (prop === 'width') return __screenw();
                    if (prop === 'height') return __screenh();
                    if (prop === 'extent') return __screenw() + ',' + __screenh();
                    if (prop === 'x' || prop === 'y' || prop === 'absx' || prop === 'absy') return 0;
                    if (prop === 'visible') return true;
                    if (prop === 'show' || prop === 'hide' || prop === 'bringtofront' || prop === 'makefirstresponder') return () => {};
                    // The game screen has focus when no input does —
                    // movement and onKeyPressed are live.
                    if (prop === 'isfirstresponder') return () => host.focused() === '';
                    if (prop === 'destroy') return () => {
                        throw new Error('GameControl cannot be destroyed');
                    };
                    if (prop === 'on' || prop === 'off') return () => {
                        throw new TypeError('GameControl does not support events');
                    };
                    return undefined;
                },
                set() { return false; },   // read-only: writes throw in module code
            });
            globalThis.GameControl = gameControl;

            globalThis.findGuiControl = function (name) {
                if (name === 'GameControl') return gameControl;
                const state = registry.get(name);
                return state ? state.proxy : undefined;
            };
            // Graal-style alias.
            globalThis.findobj = globalThis.findGuiControl;

            // The control holding keyboard focus: a script control,
            // GameControl when nothing does, or null when built-in UI (the
            // chat bar) does.
            globalThis.getfirstresponder = function () {
                const focused = host.focused();
                if (focused == null) return null;
                if (focused === '') return gameControl;
                const state = registry.get(focused);
                return state ? state.proxy : null;
            };

            // measuretext(text, {font, fontsize, style, width}) -> {width,
            // height, lineheight, lines}: what a GuiTextCtrl with those props
            // would draw. width > 0 wraps like a label with that width set,
            // and lines are the wrapped lines. Returns a value, so it is a
            // direct host call (no batching).
            globalThis.measuretext = function (text, opts) {
                const o = opts ?? {};
                const json = host.measure(
                    String(text ?? ''), String(o.font ?? ''), Number(o.fontsize ?? 0),
                    String(o.style ?? ''), Number(o.width ?? 0));
                return JSON.parse(json);
            };

            // C# -> JS: Game1 drains Gum's event queue after GumService.Update
            // and WeaponRuntime.DispatchGuiEvents delivers each one here.
            globalThis.__dispatchGuiEvent = function (name, eventName, arg) {
                const state = registry.get(name);
                if (!state) return;
                const legacy = state.handlers[eventName];
                const listeners = state.listeners[eventName];
                if (!legacy && !(listeners && listeners.length)) return;
                const payload = MOUSE_EVENTS.has(eventName) || KEY_EVENTS.has(eventName) || CHANGE_EVENTS.has(eventName) || TOUCH_EVENTS.has(eventName) || SUBMIT_EVENTS.has(eventName)
                    ? JSON.parse(arg)
                    : (arg === null ? undefined : arg);
                // Restore the owning script's context: controls created in the
                // handler inherit ownership, and key-consuming APIs (findimg,
                // emitters) resolve to the owner instead of throwing.
                const prevOwner = globalThis.__currentWeapon;
                const prevKey = globalThis.__currentScriptKey;
                globalThis.__currentWeapon = state.owner;
                globalThis.__currentScriptKey = state.owner;
                try {
                    if (legacy) legacy(payload);
                    // Copy: a listener may add/remove listeners while running.
                    if (listeners) for (const fn of [...listeners]) fn(payload);
                }
                finally {
                    globalThis.__currentWeapon = prevOwner;
                    globalThis.__currentScriptKey = prevKey;
                }
            };

            globalThis.__destroyGuiOwnedBy = function (weaponName) {
                // First, so destroying the controls doesn't settle the
                // unloading script's animations.
                parkAnimationsOwnedBy(weaponName);
                for (const state of [...registry.values()])
                    if (state.owner === weaponName) destroyCtrl(state);
                // After the controls, so the owner's own controls aren't
                // pointlessly reset on their way out.
                for (const def of [...profiles.values()])
                    if (def.owner === weaponName) destroyProfile(def);
            };

            // ---- Animation: ctrl.animate() and GuiAnimation groups ----
            // Every running animation (tween, pause or group) is an 'impl'
            // in `live`. C# advances tweens once per frame (__guiAnimStep,
            // ahead of onUpdate) and their values ride the same pending /
            // guiset batch as script writes. Finished impls queue in
            // `settles`; C# settles them one at a time with the owner's
            // script context asserted and drains microtasks after each, so
            // code after `await ctrl.animate(...)` runs as its script, like
            // code after `await sleep()`.
            const ANIMATABLE = {
                x: 'num', y: 'num', width: 'num', height: 'num', alpha: 'num',
                scale: 'num', fontsize: 'num', bordersize: 'num', borderradius: 'num',
                value: 'num', color: 'color', bordercolor: 'color', tint: 'color',
            };
            // Overshooting easings (back, elastic) must not hand the host
            // values it rejects or flips.
            const ANIM_MIN = { width: 0, height: 0, fontsize: 1, bordersize: 0, borderradius: 0, scale: 0.001 };
            const ANIM_DEFAULTS = { alpha: 1, scale: 1 };

            function outBounce(t) {
                const n = 7.5625, d = 2.75;
                if (t < 1 / d) return n * t * t;
                if (t < 2 / d) return n * (t -= 1.5 / d) * t + 0.75;
                if (t < 2.5 / d) return n * (t -= 2.25 / d) * t + 0.9375;
                return n * (t -= 2.625 / d) * t + 0.984375;
            }
            // The 'in' curve of each family; out/inOut derive from it.
            const EASE_IN = {
                Quad: t => t * t,
                Cubic: t => t * t * t,
                Quart: t => t * t * t * t,
                Sine: t => 1 - Math.cos(t * Math.PI / 2),
                Expo: t => t === 0 ? 0 : Math.pow(2, 10 * t - 10),
                Back: t => 2.70158 * t * t * t - 1.70158 * t * t,
                Elastic: t => t === 0 || t === 1 ? t
                    : -Math.pow(2, 10 * t - 10) * Math.sin((t * 10 - 10.75) * (2 * Math.PI / 3)),
                Bounce: t => 1 - outBounce(1 - t),
            };
            const EASINGS = { linear: t => t };
            for (const [family, f] of Object.entries(EASE_IN)) {
                EASINGS['in' + family] = f;
                EASINGS['out' + family] = t => 1 - f(1 - t);
                EASINGS['inOut' + family] = t => t < 0.5 ? f(2 * t) / 2 : 1 - f(2 - 2 * t) / 2;
            }

            const live = new Set();      // running impls (tweens, pauses, groups)
            const settles = [];          // finished impls awaiting __guiAnimSettle
            const animErrors = [];       // callback errors, rethrown by the step
            const IMPL = new WeakMap();  // GuiAnimation handle -> impl

            function parseRgba(prop, value) {
                const parts = typeof value === 'string' ? value.split(',') : [];
                const nums = parts.map(p => Number(p.trim()));
                if ((nums.length !== 3 && nums.length !== 4) || nums.some(n => !Number.isFinite(n)))
                    throw new TypeError(prop + "" must be an 'r,g,b' or 'r,g,b,a' string"");
                if (nums.length === 3) nums.push(255);
                return nums;
            }
            function formatRgba(prop, c) {
                const ch = c.map(v => Math.max(0, Math.min(255, Math.round(v))));
                return prop === 'tint' ? ch.slice(0, 3).join(',') : ch.join(',');
            }

            // Validates a target eagerly (errors point at the animate call);
            // relative values resolve against the start value later.
            function parseTarget(prop, value) {
                const kind = ANIMATABLE[prop];
                if (kind === undefined)
                    throw new TypeError(""'"" + String(prop) + ""' cannot be animated; animatable: ""
                        + Object.keys(ANIMATABLE).join(', '));
                if (kind === 'color') return { kind, to: parseRgba(prop, value) };
                if (typeof value === 'number' && Number.isFinite(value)) return { kind, to: value };
                const m = typeof value === 'string' ? /^\s*([+-])=\s*(\d*\.?\d+)\s*$/.exec(value) : null;
                if (!m) throw new TypeError(prop + "" must be a number or a '+=n' / '-=n' string"");
                return { kind, rel: (m[1] === '-' ? -1 : 1) * Number(m[2]) };
            }

            function readCurrent(state, prop) {
                if (prop in state.pending) return state.pending[prop];
                if (state.flushed && !state.destroyed) return host.get(state.name, prop);
                return null;
            }

            function startValue(state, prop, track) {
                const cur = readCurrent(state, prop);
                if (track.kind === 'color') {
                    if (typeof cur === 'string' && cur.length > 0) {
                        try { return parseRgba(prop, cur); } catch (e) { /* fall through */ }
                    }
                    // Unknown (a panel without a fill, a window without a
                    // tint): windows draw untinted white; anything else
                    // fades in from the target color, transparent.
                    if (prop === 'tint' || state.kind === 'window') return [255, 255, 255, 255];
                    return [track.to[0], track.to[1], track.to[2], 0];
                }
                const n = Number(cur);
                return cur !== null && cur !== undefined && Number.isFinite(n) ? n : (ANIM_DEFAULTS[prop] ?? 0);
            }

            function parseOptions(opts) {
                if (typeof opts === 'number') opts = { duration: opts };
                const o = opts ?? {};
                if (typeof o !== 'object') throw new TypeError('animation options must be an object or a duration');
                const duration = o.duration ?? 0.25;
                const delay = o.delay ?? 0;
                if (typeof duration !== 'number' || !(duration >= 0))
                    throw new TypeError('duration must be a number of seconds >= 0');
                if (typeof delay !== 'number' || !(delay >= 0))
                    throw new TypeError('delay must be a number of seconds >= 0');
                let ease = o.easing ?? 'outQuad';
                if (typeof ease === 'string') {
                    if (!EASINGS[ease]) throw new TypeError(""unknown easing '"" + ease + ""'"");
                    ease = EASINGS[ease];
                }
                else if (typeof ease !== 'function')
                    throw new TypeError('easing must be an easing name or a function');
                const yoyo = !!o.yoyo;
                return {
                    duration, delay, ease, yoyo,
                    legs: legCount(o.loop, yoyo ? 2 : 1),
                    onupdate: callbackOpt(o, 'onupdate'),
                    oncomplete: callbackOpt(o, 'oncomplete'),
                };
            }
            function legCount(loop, fallback) {
                if (loop === undefined || loop === false) return fallback;
                if (loop === true) return Infinity;
                if (typeof loop !== 'number' || !(loop >= 1))
                    throw new TypeError('loop must be true or a play count >= 1');
                return Math.floor(loop);
            }
            function callbackOpt(o, key) {
                const fn = o[key];
                if (fn != null && typeof fn !== 'function') throw new TypeError(key + ' must be a function');
                return fn ?? null;
            }

            function currentOwner() {
                return {
                    owner: globalThis.__currentWeapon ?? globalThis.__currentScriptKey ?? null,
                    ownerName: globalThis.__currentScript ?? null,
                };
            }

            // Runs a script callback as its owner (restoring afterwards);
            // errors are collected so one bad callback can't stall the rest.
            function runAs(impl, fn, arg) {
                const prevWeapon = globalThis.__currentWeapon;
                const prevKey = globalThis.__currentScriptKey;
                const prevName = globalThis.__currentScript;
                globalThis.__currentWeapon = impl.owner;
                globalThis.__currentScriptKey = impl.owner;
                globalThis.__currentScript = impl.ownerName;
                try { return fn(arg); }
                catch (e) { animErrors.push(e); return undefined; }
                finally {
                    globalThis.__currentWeapon = prevWeapon;
                    globalThis.__currentScriptKey = prevKey;
                    globalThis.__currentScript = prevName;
                }
            }

            function newImpl(kind, who) {
                const impl = {
                    kind, owner: who.owner, ownerName: who.ownerName,
                    done: false, result: false, listeners: [], oncomplete: null,
                    resolve: null, promise: null, handle: null,
                };
                impl.promise = new Promise(r => { impl.resolve = r; });
                const handle = Object.create(GuiAnimation.prototype);
                IMPL.set(handle, impl);
                impl.handle = handle;
                live.add(impl);
                return impl;
            }

            // Ends an impl: internal listeners (groups) hear about it at
            // once; the promise settles on the next settle pass.
            function endImpl(impl, ok) {
                if (impl.done) return;
                impl.done = true;
                impl.result = ok;
                live.delete(impl);
                if (impl.state) impl.state.anims.delete(impl);
                settles.push(impl);
                for (const fn of impl.listeners) fn(ok);
            }

            // ---- tweens (and pauses: tweens with no control) ----
            function makeTween(state, props, opts, who) {
                const o = parseOptions(opts);
                const tw = newImpl('tween', who);
                tw.state = state;
                tw.targets = props;   // prop -> parsed target
                tw.tracks = new Map();
                tw.duration = o.duration;
                tw.wait = o.delay;
                tw.ease = o.ease;
                tw.yoyo = o.yoyo;
                tw.legs = o.legs;
                tw.legsLeft = o.legs;
                tw.reverse = false;
                tw.elapsed = 0;
                tw.started = false;
                tw.onupdate = o.onupdate;
                tw.oncomplete = o.oncomplete;
                if (state) state.anims.add(tw);
                if (tw.wait <= 0) beginTween(tw);
                return tw;
            }

            // Captures start values and takes the animated props over from
            // older tweens on the same control (the newest tween wins).
            function beginTween(tw) {
                tw.started = true;
                const state = tw.state;
                if (!state) return;
                if (ctrlGone(state)) { endImpl(tw, false); return; }
                for (const [prop, target] of Object.entries(tw.targets)) {
                    for (const other of [...state.anims])
                        if (other !== tw && other.started) releaseTrack(other, prop);
                    const from = startValue(state, prop, target);
                    const to = target.kind === 'color' ? target.to
                        : target.rel !== undefined ? from + target.rel : target.to;
                    tw.tracks.set(prop, { kind: target.kind, from, to });
                }
            }

            function releaseTrack(tw, prop) {
                if (!tw.tracks.delete(prop)) return;
                if (tw.tracks.size === 0) endImpl(tw, false);
            }

            // A control is gone once it, or any ancestor it was parented
            // under, was destroyed (the host destroys children with it).
            function ctrlGone(state) {
                for (let s = state, depth = 0; s && depth < 64; s = s.parentState, depth++)
                    if (s.destroyed) return true;
                return false;
            }

            function applyTween(tw, p) {
                // Endpoints pinned: some curves only reach 1 approximately,
                // and a finished tween must land exactly on its target.
                const q = tw.reverse ? 1 - p : p;
                const e = q <= 0 ? 0 : q >= 1 ? 1 : tw.ease(q);
                const state = tw.state;
                for (const [prop, tr] of tw.tracks) {
                    let v;
                    if (tr.kind === 'color')
                        v = formatRgba(prop, tr.from.map((f, i) => f + (tr.to[i] - f) * e));
                    else {
                        v = tr.from + (tr.to - tr.from) * e;
                        if (ANIM_MIN[prop] !== undefined) v = Math.max(ANIM_MIN[prop], v);
                    }
                    // Straight to the batch: setPending would treat this as
                    // a script write and release the track.
                    state.pending[prop] = v;
                    dirty.add(state);
                }
                if (tw.onupdate) runAs(tw, tw.onupdate, p);
            }

            function stepTween(tw, dt) {
                if (tw.state && ctrlGone(tw.state)) { endImpl(tw, false); return; }
                let t = dt;
                if (!tw.started) {
                    tw.wait -= t;
                    if (tw.wait > 0) return;
                    t = -tw.wait;
                    beginTween(tw);
                    if (tw.done) return;
                }
                tw.elapsed += t;
                for (;;) {
                    if (tw.duration > 0 && tw.elapsed < tw.duration) break;
                    // A leg finished.
                    if (tw.legsLeft <= 1) {
                        if (tw.state) applyTween(tw, 1);
                        endImpl(tw, true);
                        return;
                    }
                    tw.legsLeft--;
                    if (tw.yoyo) tw.reverse = !tw.reverse;
                    if (tw.duration <= 0) { tw.elapsed = 0; break; }   // zero-length legs: one per frame
                    tw.elapsed -= tw.duration;
                }
                if (tw.state) applyTween(tw, tw.duration > 0 ? tw.elapsed / tw.duration : 1);
            }

            function finishTween(tw) {
                if (tw.done) return;
                if (!tw.started) beginTween(tw);
                if (tw.done) return;
                if (tw.state && !ctrlGone(tw.state)) {
                    // Where the last leg ends: a yoyo with an even number of
                    // legs lands back on the start values.
                    if (Number.isFinite(tw.legs)) tw.reverse = tw.yoyo && tw.legs % 2 === 0;
                    else tw.reverse = false;
                    tw.onupdate = null;
                    applyTween(tw, 1);
                }
                endImpl(tw, true);
            }

            // ---- groups: GuiAnimation.sequence / parallel ----
            function normalizeSteps(steps) {
                if (!Array.isArray(steps)) throw new TypeError('steps must be an array');
                return steps.map(normalizeStep);
            }
            function normalizeStep(step) {
                if (typeof step === 'number') {
                    if (!(step >= 0)) throw new TypeError('a pause step must be a number of seconds >= 0');
                    return { type: 'pause', seconds: step };
                }
                if (typeof step === 'function') return { type: 'call', fn: step };
                if (step instanceof GuiAnimation)
                    throw new TypeError('pass an animation step descriptor, not a running GuiAnimation (wrap it in a function)');
                if (step && typeof step === 'object') {
                    if (Array.isArray(step.sequence)) return { type: 'group', parallel: false, steps: normalizeSteps(step.sequence), opts: step };
                    if (Array.isArray(step.parallel)) return { type: 'group', parallel: true, steps: normalizeSteps(step.parallel), opts: step };
                    if (step.target) {
                        const state = stateOf(step.target);
                        const to = step.to;
                        if (!to || typeof to !== 'object') throw new TypeError('an animation step needs a `to` object');
                        const targets = parseTargets(to);
                        parseOptions(step);   // validate now; reparsed when the step starts
                        return { type: 'tween', state, targets, opts: step };
                    }
                }
                throw new TypeError('a step must be {target, to, ...}, {sequence: [...]}, {parallel: [...]}, a pause in seconds or a function');
            }
            function stateOf(ctrl) {
                const state = ctrl && typeof ctrl.name === 'string' ? registry.get(ctrl.name) : undefined;
                if (!state || state.proxy !== ctrl) throw new TypeError('step target must be a live Gui*Ctrl');
                return state;
            }
            function parseTargets(props) {
                if (!props || typeof props !== 'object')
                    throw new TypeError('animate expects an object of target values');
                const targets = Object.create(null);
                for (const [prop, value] of Object.entries(props))
                    targets[prop] = parseTarget(prop, value);
                return targets;
            }

            // Starts one normalized step as a child impl, or returns null for
            // a call step that finished synchronously.
            function startStep(g, step) {
                const who = { owner: g.owner, ownerName: g.ownerName };
                switch (step.type) {
                    case 'pause': return makeTween(null, null, { duration: step.seconds, easing: 'linear' }, who);
                    case 'tween':
                        if (step.state.destroyed) {
                            // Steps hold the state they validated; a re-created
                            // control of the same name is a different one.
                            const dead = makeTween(null, null, 0, who);
                            endImpl(dead, false);
                            return dead;
                        }
                        return makeTween(step.state, step.targets, step.opts, who);
                    case 'group': return makeGroup(step.steps, step.opts, step.parallel, who);
                    case 'call': {
                        const r = runAs(g, step.fn);
                        if (r && typeof r.then === 'function') {
                            const wait = newImpl('wait', who);
                            wait.cancel = () => endImpl(wait, false);
                            wait.finish = () => endImpl(wait, true);
                            r.then(() => endImpl(wait, true), () => endImpl(wait, false));
                            return wait;
                        }
                        return null;
                    }
                }
                return null;
            }

            function makeGroup(steps, opts, parallel, who) {
                const o = opts ?? {};
                const g = newImpl('group', who);
                g.steps = steps;
                g.parallel = parallel;
                g.legsLeft = legCount(o.loop, 1);
                g.oncomplete = callbackOpt(o, 'oncomplete');
                g.children = [];
                g.index = 0;
                g.finishing = false;
                if (parallel) runParallel(g); else runSequence(g);
                return g;
            }

            function watch(g, child, fn) {
                if (child.done) { fn(child.result); return; }
                g.children.push(child);
                child.listeners.push(ok => {
                    const i = g.children.indexOf(child);
                    if (i >= 0) g.children.splice(i, 1);
                    if (!g.done) fn(ok);
                });
            }

            function nextPass(g) {
                if (g.finishing || g.legsLeft <= 1) { endImpl(g, true); return false; }
                g.legsLeft--;
                return true;
            }

            function runSequence(g) {
                while (!g.done) {
                    if (g.index >= g.steps.length) {
                        if (!nextPass(g)) return;
                        g.index = 0;
                        // A looping pass that started nothing timed would spin
                        // forever; every pass after the first waits a frame.
                        const tick = startStep(g, { type: 'pause', seconds: 0 });
                        watch(g, tick, ok => ok ? runSequence(g) : endImpl(g, false));
                        return;
                    }
                    const child = startStep(g, g.steps[g.index++]);
                    if (child === null) continue;
                    if (g.finishing) finishImpl(child);
                    if (child.done) {
                        if (!child.result) { endImpl(g, false); return; }
                        continue;
                    }
                    watch(g, child, ok => ok ? runSequence(g) : endImpl(g, false));
                    return;
                }
            }

            function runParallel(g) {
                let pending = 0, allOk = true, starting = true;
                const onChild = ok => {
                    if (!ok) allOk = false;
                    if (--pending === 0 && !starting) passDone();
                };
                const passDone = () => {
                    if (!allOk) { endImpl(g, false); return; }
                    // Like sequences, each later pass waits a frame.
                    if (nextPass(g)) {
                        const tick = startStep(g, { type: 'pause', seconds: 0 });
                        watch(g, tick, ok => ok ? runParallel(g) : endImpl(g, false));
                    }
                };
                for (const step of g.steps) {
                    if (g.done) return;
                    const child = startStep(g, step);
                    if (child === null) continue;
                    pending++;
                    if (g.finishing) finishImpl(child);
                    if (child.done) { pending--; if (!child.result) allOk = false; continue; }
                    watch(g, child, onChild);
                }
                starting = false;
                if (pending === 0 && !g.done) passDone();
            }

            function cancelImpl(impl) {
                if (impl.done) return;
                if (impl.kind === 'group') {
                    endImpl(impl, false);
                    for (const c of [...impl.children]) cancelImpl(c);
                }
                else if (impl.kind === 'wait') impl.cancel();
                else endImpl(impl, false);
            }

            function finishImpl(impl) {
                if (impl.done) return;
                if (impl.kind === 'tween') finishTween(impl);
                else if (impl.kind === 'wait') impl.finish();
                else {
                    // Run every remaining step straight to its end values.
                    impl.finishing = true;
                    for (const c of [...impl.children]) finishImpl(c);
                    if (!impl.done && impl.parallel && impl.children.length === 0) endImpl(impl, true);
                }
            }

            class GuiAnimation {
                constructor() {
                    throw new TypeError('use ctrl.animate(), GuiAnimation.sequence() or GuiAnimation.parallel()');
                }
                get playing() { const i = IMPL.get(this); return !!i && !i.done; }
                get finished() { return IMPL.get(this).promise; }
                then(onFulfilled, onRejected) { return IMPL.get(this).promise.then(onFulfilled, onRejected); }
                cancel() { cancelImpl(IMPL.get(this)); }
                finish() { finishImpl(IMPL.get(this)); }
                static sequence(steps, opts) {
                    return makeGroup(normalizeSteps(steps), opts, false, currentOwner()).handle;
                }
                static parallel(steps, opts) {
                    return makeGroup(normalizeSteps(steps), opts, true, currentOwner()).handle;
                }
            }
            globalThis.GuiAnimation = GuiAnimation;

            function animateCtrl(state, props, opts) {
                if (state.destroyed)
                    throw new Error('gui control \'' + state.name + '\' was destroyed');
                return makeTween(state, parseTargets(props), opts, currentOwner()).handle;
            }

            function stopCtrlAnimations(state, finish) {
                for (const tw of [...state.anims])
                    if (finish) finishImpl(tw); else cancelImpl(tw);
            }

            // A script write to an animated prop takes it over from the tween.
            function releaseScriptWrite(state, prop) {
                if (ANIMATABLE[prop] === undefined) return;
                for (const tw of [...state.anims])
                    if (tw.started) releaseTrack(tw, prop);
            }

            // C# -> JS, once per frame: advances every tween. Returns whether
            // anything is queued for __guiAnimSettle.
            globalThis.__guiAnimStep = function (dt) {
                if (live.size > 0) {
                    for (const impl of [...live])
                        if (impl.kind === 'tween' && !impl.done) stepTween(impl, dt);
                }
                if (animErrors.length > 0) {
                    const errors = animErrors.splice(0);
                    throw errors[0];
                }
                return settles.length > 0;
            };

            // Settles one finished animation with its owner's context
            // asserted and left set (C# drains microtasks, then clears it).
            globalThis.__guiAnimSettle = function () {
                const impl = settles.shift();
                if (!impl) return false;
                globalThis.__currentScriptKey = impl.owner;
                globalThis.__currentScript = impl.ownerName;
                let error = null;
                if (impl.result && impl.oncomplete) {
                    try { impl.oncomplete(); } catch (e) { error = e; }
                }
                impl.resolve(impl.result);
                if (error) throw error;
                return true;
            };

            // Unload: the owner's animations stop without settling, so no
            // continuation of unloaded code ever runs (like a cancelled sleep).
            function parkAnimationsOwnedBy(owner) {
                for (const impl of [...live])
                    if (impl.owner === owner) {
                        impl.done = true;
                        live.delete(impl);
                        if (impl.state) impl.state.anims.delete(impl);
                    }
                for (let i = settles.length - 1; i >= 0; i--)
                    if (settles[i].owner === owner) settles.splice(i, 1);
            }

            __registerFlushHook(function () {
                for (const state of created) {
                    if (state.destroyed) continue;
                    // password picks the host control, so it must resolve at
                    // creation; it is meaningless afterwards.
                    let kind = state.kind;
                    if (kind === 'textedit' && state.pending.password === true) kind = 'password';
                    delete state.pending.password;
                    __enqueueCommand('guicreate', [state.name, kind]);
                    state.flushed = true;
                }
                created.length = 0;

                // All creates precede all sets within a batch, so parent
                // references between same-tick controls always resolve.
                for (const state of dirty) {
                    if (Object.keys(state.pending).length > 0)
                        __enqueueCommand('guiset', [state.name, state.pending]);
                    state.pending = Object.create(null);
                }
                dirty.clear();
            });
        })();
    ";
}
