/*
 * Lists, uploads, adds and deletes licenses through ICoreService, calling it inside
 * With<ICoreService> with buffered transfer. The GET index turns each license DTO into a
 * LicenseModel, with expiry dates shifted to the client's time zone and readable summaries, and
 * then renders the list. The upload form's file bytes are decoded as UTF-8 and passed to
 * AddLicense, and the action then redirects back to the list. Add and Delete answer in JSON and
 * report failures through HandleAjaxException.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web.Controllers;
using Continua.Web.Models;

namespace Continua.Web.Areas.Administration.Controllers
{
	/// <summary>
	/// Licensing controller.
	/// </summary>
    public class LicensesController : ContinuaController
    {
		[HttpGet]
		[Authorize]
		[Breadcrumb("Licences")]
		public ActionResult Index()
        {
			// dtos is assigned only inside the service lambda; if that call throws, the loop is
			// never reached.
			IEnumerable<LicenseDTO> dtos = null;
			var models = new List<LicenseModel>();

			try
			{
				RequirePermission("Administration.Administrator");

				With<ICoreService>(x => { dtos = x.GetLicenses(); }, transferMode: TransferMode.Buffered);

				foreach (var dto in dtos)
				{
					// Both the expiry and the subscription expiry are converted with the same
					// TimeZoneOffsetInfo, so the dates and their summaries match the client's
					// clock.
					DateTime? expiry = dto.Expiry.ToClientTime(TimeZoneOffsetInfo);
					string expiryText = dto.Expiry.ToHumanizedSummary(TimeZoneOffsetInfo, false);
					DateTime? subExpiry = dto.SubscriptionExpiry.ToClientTime(TimeZoneOffsetInfo);
					string subExpiryText = dto.SubscriptionExpiry.ToHumanizedSummary(TimeZoneOffsetInfo, false);

					// A null LicenseName becomes an empty string, and IsValid is turned into the
					// text "Valid" or "Invalid".
					var model = new LicenseModel()
					{
						Id = dto.Id,
						Licensee = dto.Licensee,
						LicenseName = dto.LicenseName ?? string.Empty,
						Quantity = dto.Quantity,
						ExpiryClientTime = expiry,
						ExpirySummary = expiryText,
                        SubscriptionExpiryClientTime = subExpiry,
                        SubscriptionExpirySummary = subExpiryText,
                        Status = dto.IsValid ? "Valid" : "Invalid",
						ValidationMessage = dto.ValidationMessage
					};

					models.Add(model);
				}
			}
			catch (Exception ex)
			{
				HandleException(ex);
			}

			// The view is rendered even after an exception, with whatever models were built before
			// the failure.
			return View(models);
        }

		/// <summary>
		/// Upload a new license file.
		/// </summary>
		/// <param name="file">The license file.</param>
		/// <returns>A redirect back to the main licenses list.</returns>
		[HttpPost]
		[Authorize]
		public ActionResult Index(HttpPostedFileBase file)
		{
			try
			{
				RequirePermission("Administration.Administrator");

				// There are three outcomes: no file flashes one error, a non-empty file is sent to
				// the service, and an empty file flashes a different error.
				if (file == null)
				{
					Flash(FlashType.Error, "Could not upload license to the server as you didn't specify a license file.",
						  true);
				}
					// Save the uploaded license file to the server
				else if (file.ContentLength > 0)
				{
					// The buffer is sized to the whole stream, and the (int) cast limits the read
					// to the int range.
					byte[] fileBytes = new byte[file.InputStream.Length];

					file.InputStream.Read(fileBytes, 0, (int)file.InputStream.Length);

					With<ICoreService>(x => x.AddLicense(System.Text.Encoding.UTF8.GetString(fileBytes)), transferMode: TransferMode.Buffered);
				}
				else
				{
					Flash(FlashType.Error, "Could not upload license to the server as the file was empty.", true);
				}
			}
			catch (Exception ex)
			{
				// The exception message is appended to the flash, so service errors reach the
				// user.
				Flash(FlashType.Error, "Could not upload license to the server.\n" + ex.Message, true);
			}

			// Every path redirects back to the list, including the error paths, which report
			// through Flash instead.
			return RedirectToAction("index");
		}

		[Authorize]
        public ActionResult Delete(Guid id)
        {

            try
            {
				With<ICoreService>(x =>
				{
					x.DeleteLicense(id);
				}, transferMode: TransferMode.Buffered);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
            // A successful delete returns true as JSON.
            return Json(true);
        }

		[HttpPost]
		[ValidateInput(false)]
		public ActionResult Add(LicenseDTO dto)
		{
			LicenseDTO result = new LicenseDTO();

			try
			{
				With<ICoreService>(x => { result = x.AddLicense(dto.RawData); }, transferMode: TransferMode.Buffered);

				// Only a summary of the added license is returned: id, licensee, quantity and
				// validity text.
				return Json(new
				{
					LicenseId = result.Id,
					LicenseeName = result.Licensee,
					Quantity = result.Quantity,
					Status = result.IsValid ? "Valid" : "Invalid"
				});
			}
			catch (Exception ex)
			{
				return Json(HandleAjaxException(ex));
			}
		}
    }
}
