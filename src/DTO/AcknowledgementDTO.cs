/*
 * Carries who acknowledged, when and why, all as plain strings.
 */
namespace Calrotor.MobileBridge.WebService.DTO
{
  public class AcknowledgementDTO
  {
    public string By;
    public string Time;
    public string Reason;
  }
}
