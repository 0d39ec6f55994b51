/*
 * Extension methods that map domain objects to the transfer objects sent to clients: alarms,
 * acknowledgements, rules, cameras, presets, digital inputs and outputs, plates, views and
 * carousels. Along the way they add resource links and the change rights reported by the rights
 * checks. The image helpers scale a picture to fit within bounds and encode it as a JPEG stream
 * that the caller owns.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Lpr.Core.Model;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.Resources;

namespace Calrotor.MobileBridge.WebService.DTO
{
  public static class Converter
  {
    public static AcknowledgementDTO Convert(this IAlarmAcknowledgement ack)
    {
      return new AcknowledgementDTO()
      {
        By = ack.Acknowledger,
        Time = ack.Timestamp.ToRFC3339(),
        Reason = ack.Reason.ToString()
      };
    }

    public static AlarmDTO ToAlarmDTO(this IAlarm alarm)
    {
      // CanChange needs both the acknowledge and the comment right, so holding only one reports
      // false. A missing camera leaves CameraId null.
      return new AlarmDTO
      {
        Id = alarm.Id,
        Name = alarm.Name,
        CameraId = alarm.Camera == null ? null : alarm.Camera.Id,
        Viewed = alarm.Viewed,
        Timestamp = alarm.Timestamp.ToRFC3339(),
        Link = ResourceUris.Alarm(alarm),
        ThumbnailLink = ResourceUris.AlarmThumbnail(alarm),
        CommentLink = ResourceUris.AlarmComment(alarm),
        AcknowledgementLink = ResourceUris.AlarmAcknowledgement(alarm),
        ViewLink = ResourceUris.AlarmView(alarm),
        CanChange = alarm.HasAcknowledgeAlarmRight() && alarm.HasCommentAlarmRight()
      };
    }


    public static ViewDTO ToViewDTO(this IView view)
    {
      return new ViewDTO()
      {
        Name = view.Name,
        ViewData = view.ViewData,
        CameraData = view.CameraData
      };
    }

    public static Stream ToJpegStream(this Image original, Size bounds)
    {
      // Size.Empty means no bounds, so the image is encoded at its own size.
      if (bounds == Size.Empty)
        return original.ToJpegStream();

      // The scaled copy is disposed once it is encoded; the original stays with the caller.
      using (var image = original.ScaleToFit(bounds))
        return image.ToJpegStream();
    }

    public static Image ScaleToFit(this Image original, Size bounds)
    {
      var target = original.Size.ScaleToFit(bounds);
      // The target size comes from Size.ScaleToFit, and the returned image is a new one that the
      // caller must dispose.
      return original.GetThumbnailImage(target.Width, target.Height, null, System.IntPtr.Zero);
    }

    public static Stream ToJpegStream(this Image image)
    {
      // Encodes into a scratch stream, then copies its bytes into a new stream positioned at zero,
      // so the caller reads from the start and the scratch stream can be disposed.
      using (var encodedImage = new MemoryStream())
      {
        image.Save(encodedImage, ImageFormat.Jpeg);
        return new MemoryStream(encodedImage.ToArray());
      }
    }

    public static PlateLogDTO ToPlateDTO(this ILicensePlateInstance plate, IPlateRepository plateRepository)
    {
      // CameraId is the device number cast to uint and mapped to a Guid by the repository, while
      // DeviceId keeps the raw number.
      return new PlateLogDTO
      {
        CameraId = plateRepository.CameraIdToGuid((uint) plate.CameraId),
        DeviceId = plate.CameraId,
        Confidence = plate.Confidence,
        TimestampEnd = plate.EndTimestamp.ToRFC3339(),
        TimestampStart = plate.StartTimestamp.ToRFC3339(),
        BackColor = plate.Plate.BackColor,
        ForeColor = plate.Plate.ForeColor,
        PlateNumber = plate.Plate.PlateNumber,
        PlateType = plate.Plate.PlateType,
        Region = plate.Region
      };
    }

    public static RuleDTO ToDTO(this IRule rule)
    {
      // A null Id still yields a link, built from the empty string.
      return new RuleDTO
      {
        Id = rule.Id,
        Name = rule.Name,
        Link = ResourceUris.Rule(rule.Id ?? string.Empty),
        Activated = rule.Activated,
        CanChange = rule.HasChangeRuleRight()
      };
    }

    public static CameraDTO ToCameraDTO(this ICamera camera)
    {
      return new CameraDTO(camera);
    }

    public static ExtendedCameraDTO ToExtendedCameraDTO(this ICamera camera)
    {
      return new ExtendedCameraDTO(camera);
    }

    public static LocationPresetDTO ToDTO(this LocationPreset original, ICamera camera)
    {
      // Coordinates are copied from the preset's location. The link points to the camera's
      // location resource, not to the preset.
      Vector3D location = original.Location;

      return new LocationPresetDTO
      {
        Name = original.Name,
        X = location.X,
        Y = location.Y,
        Z = location.Z,
        LocationLink = ResourceUris.CameraLocation(camera.Id)
      };
    }

    public static DioDTO ToDTO(this IDigitalInput input)
    {
      // Inputs are always reported as unchangeable, whatever rights are held.
      return new DioDTO
      {
        Id = input.Id,
        DeviceId = input.DeviceId,
        Name = input.Name,
        Link = ResourceUris.DigitalIO(input.Id ?? string.Empty),
        Activated = input.Activated,
        Direction = "in",
        CanChange = false
      };
    }

    public static DioDTO ToDTO(this IDigitalOutput output)
    {
      // Only outputs can be switched, and only when HasChangeOutputStateRight returns true.
      return new DioDTO
      {
        Id = output.Id,
        DeviceId = output.DeviceId,
        Name = output.Name,
        Link = ResourceUris.DigitalIO(output.Id ?? string.Empty),
        Activated = output.Activated,
        Direction = "out",
        CanChange = output.HasChangeOutputStateRight()
      };
    }

    public static CarouselDTO ToCarouselDTO(this ICarousel carousel)
    {
      CarouselDTO carouselDto = new CarouselDTO()
      {
        Id = carousel.Id,
        Name = carousel.Name
      };

      // Items are appended in the order GetItems returns them; sequence numbers are copied but not
      // used for sorting.
      foreach (var carouselItem in carousel.GetItems())
      {
        var item = new CarouselItemDTO()
        {
          SequenceNumber = carouselItem.SequenceNumber,
          DeviceId = carouselItem.DeviceId,
          IntervalSec = carouselItem.IntervalSec
        };

        carouselDto.Items.Add(item);
      }

      return carouselDto;
    }
  }
}
