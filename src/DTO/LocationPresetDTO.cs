/*
 * A location preset flattened to its name, its X, Y and Z, and a link.
 */
namespace Calrotor.MobileBridge.WebService.DTO
{
  public class LocationPresetDTO
  {
    public string Name;
    public double X;
    public double Y;
    public double Z;
    public string LocationLink;
  }
}
