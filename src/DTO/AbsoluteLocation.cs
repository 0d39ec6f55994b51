/*
 * Holds a position as three integer coordinates, X, Y and Z.
 */
namespace Calrotor.MobileBridge.WebService.DTO
{
  public class AbsoluteLocation
  {
    public int X;
    public int Y;
    public int Z;
  }
}
