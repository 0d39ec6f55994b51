/*
 * Carries a named carousel whose items each pair a device GUID with a sequence number and an
 * interval in seconds.
 */
using System;
using System.Collections.Generic;

namespace Calrotor.MobileBridge.WebService.DTO
{
  public class CarouselDTO
  {
    public CarouselDTO()
    {
      // Items starts empty rather than null, so callers can add to it at once.
      Items = new List<CarouselItemDTO>();
    }

    public string Id { get; set; }
    public string Name { get; set; }

    public List<CarouselItemDTO> Items { get; set; }
  }

  public class CarouselItemDTO
  {
    public int SequenceNumber { get; set; }

    public Guid DeviceId { get; set; }

    public int IntervalSec { get; set; }
  }
}
