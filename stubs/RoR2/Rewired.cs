namespace Rewired
{
    public class Player { }
}
namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
}
