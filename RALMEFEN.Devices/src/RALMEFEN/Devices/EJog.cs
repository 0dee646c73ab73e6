/*
 * Direction of a jog move: Up or Down.
 */
namespace RALMEFEN.Devices;

public enum EJog
{
    Up,
    Down
}
