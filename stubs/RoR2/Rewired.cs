// Stand-in for Rewired as RoR2 uses it: a player's action buttons and axes (pressed, released and held by the host), its controllers and their element maps.
using System.Collections.Generic;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }

    public sealed class ActionElementMap
    {
        public readonly int actionId;
        public readonly string elementIdentifierName;
        public ActionElementMap(int actionId, string elementIdentifierName)
        {
            this.actionId = actionId;
            this.elementIdentifierName = elementIdentifierName;
        }
    }

    public sealed class ControllerMap
    {
        public bool enabled = true;
        public readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();
    }

    public abstract class Controller
    {
        public readonly int id;
        public readonly string name;
        public readonly List<ControllerMap> maps = new List<ControllerMap>();
        protected Controller(int id, string name) { this.id = id; this.name = name; }
        public abstract ControllerType type { get; }
    }

    public sealed class Keyboard : Controller
    {
        public Keyboard() : base(0, "Keyboard") { }
        public override ControllerType type => ControllerType.Keyboard;
    }

    public sealed class Mouse : Controller
    {
        public Mouse() : base(0, "Mouse") { }
        public override ControllerType type => ControllerType.Mouse;
    }

    public sealed class Joystick : Controller
    {
        public Joystick(int id, string name) : base(id, name) { }
        public override ControllerType type => ControllerType.Joystick;
    }

    public class Player
    {
        // Default bindings of the actions read: 5 = Interact, 19 = Info (holds the scoreboard open).
        static readonly Dictionary<ControllerType, (int action, string element)[]> defaultBindings = new Dictionary<ControllerType, (int, string)[]>
        {
            { ControllerType.Keyboard, new[] { (5, "E"), (19, "Tab") } },
            { ControllerType.Mouse, new (int, string)[0] },
            { ControllerType.Joystick, new[] { (5, "X"), (19, "Back") } },
        };

        public readonly int id;
        public readonly string name;
        public readonly ControllerHelper controllers;
        readonly HashSet<int> held = new HashSet<int>();
        readonly Dictionary<int, int> downFrame = new Dictionary<int, int>();
        readonly Dictionary<int, float> axes = new Dictionary<int, float>();

        public Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper();
        }

        public bool GetButton(int actionId) => held.Contains(actionId);
        public bool GetButtonDown(int actionId) => downFrame.TryGetValue(actionId, out int frame) && frame == UnityEngine.Time.frameCount;

        // Host input: presses an action on a controller (the keyboard by default), which becomes the last active one of its type.
        // Like Unity's Input, a press between frames shows as down in the next frame; one inside a frame, in that frame.
        public void Press(int actionId, Controller source = null)
        {
            if (held.Add(actionId)) downFrame[actionId] = UnityEngine.Time.frameCount + (UnityEngine.EngineLoop.InFrame ? 0 : 1);
            controllers.MarkActive(source ?? controllers.Keyboard);
        }

        public void Release(int actionId)
        {
            held.Remove(actionId);
            downFrame.Remove(actionId);
        }

        // Axis actions: 0/1 move right/forward (-1..1, relative to the camera), 2/3 look right/up (degrees this frame).
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out float value) ? value : 0f;

        // Host input: holds an axis action at a value until it is set again.
        public void SetAxis(int actionId, float value, Controller source = null)
        {
            axes[actionId] = value;
            controllers.MarkActive(source ?? controllers.Keyboard);
        }

        static void Bind(Controller controller)
        {
            var map = new ControllerMap();
            foreach (var (action, element) in defaultBindings[controller.type]) map.elementMaps.Add(new ActionElementMap(action, element));
            controller.maps.Add(map);
        }

        public sealed class ControllerHelper
        {
            readonly List<Joystick> joysticks = new List<Joystick>();
            readonly Dictionary<ControllerType, Controller> lastActive = new Dictionary<ControllerType, Controller>();
            public Keyboard Keyboard { get; } = new Keyboard();
            public Mouse Mouse { get; } = new Mouse();
            public MapHelper maps { get; } = new MapHelper();

            internal ControllerHelper()
            {
                Bind(Keyboard);
                Bind(Mouse);
            }

            // Host input: plugs in a gamepad.
            public Joystick AddJoystick(string joystickName)
            {
                var joystick = new Joystick(joysticks.Count, joystickName);
                Bind(joystick);
                joysticks.Add(joystick);
                return joystick;
            }

            public Controller GetLastActiveController(ControllerType controllerType) =>
                lastActive.TryGetValue(controllerType, out var controller) ? controller : null;

            internal void MarkActive(Controller controller) => lastActive[controller.type] = controller;

            public sealed class MapHelper
            {
                public ActionElementMap GetFirstElementMapWithAction(Controller controller, int actionId, bool skipDisabledMaps)
                {
                    if (controller == null) return null;
                    foreach (var map in controller.maps)
                    {
                        if (skipDisabledMaps && !map.enabled) continue;
                        foreach (var element in map.elementMaps)
                            if (element.actionId == actionId) return element;
                    }
                    return null;
                }
            }
        }
    }
}
