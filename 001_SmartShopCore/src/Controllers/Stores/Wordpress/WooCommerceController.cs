/*
 * Turns a page of WooCommerce orders from the last API response into ItemTransactionGroup objects
 * for Sage, one per order, and appends the valid ones to listItemTransactionGroup. For each order
 * it builds customer, billing and shipping data, then picks a serial, tender, warehouse and
 * taxable group from eCommerce.Settings, using matching ExtraData entries when they exist. Each
 * ExtraData lookup goes through a new SageController, with the order value put in the entry's
 * placeholder. It then adds shipping, refund and product lines to the transaction. Every order
 * writes a sync log entry tagged with SyncController.SyncGUID, whether it is read, rejected or
 * fails.
 */
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Handlers;
using VelvaTo.Core.Logging;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using WooCommerceNET.Base;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.WooCommerce.v3;

namespace SmartShop.Core.Controllers.Stores.Wordpress
{
	public partial class WooCommerceController : IStore<IDocumentFilter>
	{
		public void ParseList()
		{
			// Only a valid response is read; otherwise the method returns without changing
			// listItemTransactionGroup.
			if (eCommerce.ApiResponse.isValid)
			{
				object br = eCommerce.ApiResponse.result;
				// The cast sits outside the per-order try block, so a result of another type
				// throws out of this method.
				var objects = (Jalvevia.S50C.WebApp3.eCommerce.ApiResponse.PagedResult<WooCommerceNET.WooCommerce.v3.Order>)br;
				if (objects.TotalItemsCount > 0)
				{
					// Each order has its own try block, so an exception in one order is logged and
					// the loop goes on to the next order.
					objects.Items.ForEach(doc =>
					{
						try
						{
							var itemTransactionGroup = new ItemTransactionGroup();
							// Set to false when no tender ID can be found or when a product line
							// has no sku; a false value keeps the order out of
							// listItemTransactionGroup.
							var valid = true;

							var ContractReferenceNumberOld = $"#{doc.number} - {doc.total}€";

							// Built as "#number - total€ - first shipping method title" and passed
							// through TruncateLongString with 50; the title part is empty when
							// there are no shipping lines.
							var contractReferenceNumber = $"#{doc.number} - {doc.total}€ - {doc.shipping_lines.FirstOrDefault()?.method_title}".TruncateLongString(50);

							// The NIF is first read by running the configured JSON path against
							// the order serialized to JSON. If that gives nothing, the same
							// setting is matched against a meta_data key. When the setting is
							// empty, the NIF is empty.
							var fiscalId = !string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty) ? JObject.Parse(JsonConvert.SerializeObject(doc)).SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty)?.Value<string>() : string.Empty;
							if (string.IsNullOrEmpty(fiscalId))
							{
								fiscalId = !string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty) ? doc.meta_data.Where(x => x.key == eCommerce.Settings.Import.Store.NIFJsonProperty)?.FirstOrDefault()?.value.ToString() : string.Empty;
							}

							if (doc.billing != null)
							{
								// Names join as the trimmed first name, a space, then the trimmed
								// last name. For example, first "Ana " and last " Silva" give "Ana
								// Silva", while a first name alone gives "Ana " with its trailing
								// space.
								itemTransactionGroup.Customer.BillingAddress = new Address()
								{
									AddressLine1 = doc.billing.address_1,
									AddressLine2 = doc.billing.address_2,
									MobileTelephone1 = doc.billing.phone,
									PostalCode = $"{doc.billing.postcode} {doc.billing.city}",
									CountryID = doc.billing.country,
									Email = doc.billing.email,
									FederalTaxId = fiscalId,
									OrganizationName = (!string.IsNullOrEmpty(doc.billing.first_name) ? doc.billing.first_name.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.billing.last_name) ? doc.billing.last_name.TrimStart() : string.Empty)
								};

								itemTransactionGroup.Customer.Email = doc.billing.email;
								itemTransactionGroup.Customer.FederalTaxId = fiscalId;
								itemTransactionGroup.Customer.OrganizationName = itemTransactionGroup.Customer.BillingAddress.OrganizationName;
								itemTransactionGroup.Customer.AddressLine1 = doc.billing.address_1;
								itemTransactionGroup.Customer.AddressLine2 = doc.billing.address_2;
								itemTransactionGroup.Customer.PostalCode = $"{doc.billing.postcode} {doc.billing.city}";
								itemTransactionGroup.Customer.Telephone1 = doc.billing.phone;
								itemTransactionGroup.Customer.CarrierID = eCommerce.Settings.Import.Sage.CarrierID;
							}

							if (doc.shipping != null)
							{
								// Each empty shipping field falls back to the billing field of the
								// same kind. The billing and shipping postal codes are both
								// written as "postcode city".
								itemTransactionGroup.Customer.ShippingAddress = new Address()
								{
									AddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1,
									AddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2,
									PostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? $"{doc.shipping.postcode} {doc.shipping.city}" : $"{doc.billing.postcode} {doc.billing.city}",
									CountryID = !string.IsNullOrEmpty(doc.shipping.country) ? doc.shipping.country : doc.billing.country,
									FederalTaxId = fiscalId,
									OrganizationName = (!string.IsNullOrEmpty(doc.shipping.first_name) ? doc.shipping.first_name.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.shipping.last_name) ? doc.shipping.last_name.TrimStart() : string.Empty)
								};

								// A shipping address with no names takes the billing name, so the
								// delivery address always carries a recipient when billing has
								// one.
								if (string.IsNullOrEmpty(itemTransactionGroup.Customer.ShippingAddress.OrganizationName))
								{
									itemTransactionGroup.Customer.ShippingAddress.OrganizationName = (!string.IsNullOrEmpty(doc.billing.first_name) ? doc.billing.first_name.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.billing.last_name) ? doc.billing.last_name.TrimStart() : string.Empty);
								}

								// The customer's country comes from the shipping country first,
								// then the billing country. It is set only when the order has a
								// shipping block.
								itemTransactionGroup.Customer.CountryID = !string.IsNullOrEmpty(doc.shipping.country) ? doc.shipping.country : doc.billing.country;
							}

							itemTransactionGroup.PartyAddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1;
							itemTransactionGroup.PartyAddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2;
							itemTransactionGroup.PartyPostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? $"{doc.shipping.postcode} {doc.shipping.city}" : $"{doc.billing.postcode} {doc.billing.city}";

							string transSerial = string.Empty;
							if (eCommerce.Settings.ExtraData.Any(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TransSerial))
							{
								SageController scontroller = new SageController();
								// The first TransSerial ExtraData entry is resolved with the
								// shipping country as {countryID}, and the first value returned is
								// the serial. Without such an entry, the fixed serial from the
								// settings is used.
								transSerial = scontroller.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TransSerial), "{countryID}", itemTransactionGroup.Customer.ShippingAddress.CountryID).FirstOrDefault();
							}
							else
							{
								transSerial = eCommerce.Settings.Import.Sage.TransSerial;
							}

							// Keeps the configured tender unless the TenderId mapping below
							// overwrites it.
							short tenderId = eCommerce.Settings.Import.Sage.TenderID;
							var tl = new List<TenderLineItem>();

							string payment_method = doc.payment_method;
							// A Tender mapping has priority over a TenderId mapping. Only one of
							// the two is tried, and only when the order names a payment method.
							if (!string.IsNullOrEmpty(payment_method) && eCommerce.Settings.ExtraData.Any(x => x.ObjectProperty == Enums.ExtraData.Object.Property.Tender))
							{
								try
								{
									SageController scontroller = new SageController();
									// The payment method is lower-cased before it goes into
									// {tenderName} here. The TenderId branch passes it unchanged.
									var tender = scontroller.GetExtraDataPlaceHolderValueToObject<Tender>(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.ObjectProperty == Enums.ExtraData.Object.Property.Tender), "{tenderName}", payment_method.ToLower());
									tl.Add(new TenderLineItem { Amount = Convert.ToDouble(doc.total ?? default(decimal)), Tender = tender });
								}
								catch (Exception tex)
								{
									ShopHelper sh = new ShopHelper();
									sh.AddSyncLog(new UX_SD_SyncLogs()
									{
										Key1 = "SHOP",
										Key2 = SyncController.SyncGUID.ToString(),
										Entity = "Document",
										EntityID = doc.number.ToString(),
										Value = $"Erro na sincronização do documento {doc.number}. Error: Tender parsing failed. {tex.Message}"
									});
								}
							}
							else if (!string.IsNullOrEmpty(payment_method) && eCommerce.Settings.ExtraData.Any(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TenderId))
							{
								SageController scontroller = new SageController();
								// TryParse writes 0 when the mapped value is missing or not
								// numeric, so the configured default is lost and the order is
								// rejected just below.
								short.TryParse(scontroller.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TenderId), "{tenderName}", payment_method).FirstOrDefault(), out tenderId);
								if (tenderId > 0)
								{
									// One tender line carries the whole order total, with a null
									// total counted as 0.
									tl.Add(new TenderLineItem
									{
										Amount = Convert.ToDouble(doc.total ?? default(decimal)),
										Tender = new Tender { TenderID = tenderId }
									});
								}
								else
								{
									valid = false;
								}
							}

							if (valid)
							{
								short warehouseId = eCommerce.Settings.Import.Sage.WarehouseID;
								if (eCommerce.Settings.ExtraData.Any(x => x.ObjectProperty == Enums.ExtraData.Object.Property.WarehouseID))
								{
									SageController scontroller = new SageController();
									// A shipping title with no warehouse mapping, or a non-numeric
									// value, keeps the configured default warehouse.
									if (short.TryParse(scontroller.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.ObjectProperty == Enums.ExtraData.Object.Property.WarehouseID), "{shippingTittle}", doc.shipping_lines.FirstOrDefault()?.method_title).FirstOrDefault(), out short mappedWarehouseId))
									{
										warehouseId = mappedWarehouseId;
									}
								}

								// The unload place uses the same shipping-then-billing fallback as
								// the party address. The invoice, delivery and deferred payment
								// dates are all the time of import, not the order date.
								itemTransactionGroup.ItemTransaction = new ItemTransaction()
								{
									TransSerial = transSerial,
									TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
									DefaultWarehouse = warehouseId,
									TenderID = tenderId,
									TransactionTaxIncluded = eCommerce.Settings.Import.Sage.TransactionTaxIncluded,
									UnloadPlaceAddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1,
									UnloadPlaceAddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2,
									UnloadPlacePostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? $"{doc.shipping.postcode} {doc.shipping.city}" : $"{doc.billing.postcode} {doc.billing.city}",

									ContractReferenceNumber = contractReferenceNumber,
									ContractReferenceNumberOld = ContractReferenceNumberOld,
									SalesmanID = Convert.ToDouble(eCommerce.Settings.Import.Sage.SalesmanID),

									InvoiceDate = System.DateTime.Now,
									ActualDeliveryDate = System.DateTime.Now,
									DeferredPaymentDate = System.DateTime.Now,
									Comments = doc.customer_note,
									TenderLineItem = tl,
								};

								// Each shipping line becomes a detail line with quantity 1, the
								// method id as item and its total rounded to 2 decimals. It uses
								// the chosen warehouse and the system default taxable group.
								doc.shipping_lines.ForEach((shipping_line) =>
								{
									itemTransactionGroup.ItemTransaction.Details.Add(new ItemTransactionDetail()
									{
										ItemID = shipping_line.method_id,
										Description = shipping_line.method_title,
										Quantity = 1,
										UnitPrice = Math.Round(Convert.ToDouble(shipping_line.total ?? default(decimal)), 2),
										WarehouseID = warehouseId,
										TaxableGroupID = eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID,
									});
								});

								// Each refund is added as its own detail line in the same way,
								// with its id as item and its reason text as description.
								doc.refunds.ForEach((refund) =>
								{
									itemTransactionGroup.ItemTransaction.Details.Add(new ItemTransactionDetail()
									{
										ItemID = refund.id,
										Description = refund.refund,
										Quantity = 1,
										UnitPrice = Math.Round(Convert.ToDouble(refund.total ?? default(decimal)), 2),
										WarehouseID = warehouseId,
										TaxableGroupID = eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID,
								});
								});

								// Lines with a total of 0 or less are left out, so free items do
								// not reach the document.
								foreach (var item in doc.line_items.Where(x => x.total > 0))
								{
									var id = new ItemTransactionDetail()
									{
										ItemID = item.sku,
										Description = item.name,
										Quantity = (double)item.quantity.Value,
										UnitPrice = Math.Round((double)item.price.Value, 2),
										TaxableGroupID = eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID,
									};

									// A missing sku is logged per line and the loop skips to the
									// next line. The order is still rejected as a whole by the
									// later valid check.
									if (string.IsNullOrEmpty(item?.sku))
									{
										valid = false;

										ShopHelper sh = new ShopHelper();
										sh.AddSyncLog(new UX_SD_SyncLogs()
										{
											Key1 = "SHOP",
											Key2 = SyncController.SyncGUID.ToString(),
											Entity = "Document",
											EntityID = doc.number,
											Value = $"Erro na sincronização do documento {doc.number}. Error: A linha com o id: {item.id} tem o valor do sku vazio."
										});

										continue;
									}

									if (eCommerce.Settings.Import.Sage.UseSmartVariants)
									{
										// With smart variants, the last two dash-separated parts
										// of the sku are colour and size, and the rest is the
										// item. For example, "ABC-12-3-4" gives item "ABC-12",
										// colour 3 and size 4. A non-numeric part makes
										// short.Parse throw, so the outer catch logs the order and
										// skips it.
										string[] splitItemId = item.sku.Split('-');
										id.ItemID = string.Join("-", splitItemId.SkipLast(2));
										id.ColorID = short.Parse(splitItemId[splitItemId.Length - 2]);
										id.SizeID = short.Parse(splitItemId[splitItemId.Length - 1]);
									}
									else
									{
										id.ItemID = item.sku;
										id.ColorID = Convert.ToInt16(0);
										id.SizeID = Convert.ToInt16(0);
									}

									id.WarehouseID = warehouseId;

									// The product's tax_class is mapped through {tax_class}. When
									// the result does not parse, the line keeps the system default
									// taxable group set above and the failure is logged.
									if (eCommerce.Settings.ExtraData.Any(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TaxableGroupIdByTaxClass))
									{
										SageController scontroller = new SageController();
										if (!short.TryParse(scontroller.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.ObjectProperty == Enums.ExtraData.Object.Property.TaxableGroupIdByTaxClass), "{tax_class}", item.tax_class).FirstOrDefault(), out short taxableGroupId))
										{
											ShopHelper sh = new ShopHelper();
											sh.AddSyncLog(new UX_SD_SyncLogs()
											{
												Key1 = "SHOP",
												Key2 = SyncController.SyncGUID.ToString(),
												Entity = "Document",
												EntityID = doc.number,
												Value = $"Erro na sincronização do documento {doc.number}. Error: TaxableGroupID parsing failed for tax_class: {item.tax_class}. Using default taxable group ID: {taxableGroupId}."
											});
										}
										else
										{
											id.TaxableGroupID = taxableGroupId;
										}
									}

									itemTransactionGroup.ItemTransaction.Details.Add(id);
								}

								// The order total plus the sum of refund totals, or 0 when the
								// order has no total. For example, a total of 50 and one refund of
								// -10 give 40.
								itemTransactionGroup.TotalAmount = doc.total.HasValue ? Convert.ToDouble(doc.total ?? default(decimal)) + Convert.ToDouble(doc.refunds.Sum(x => x.total)) : 0;
								// The WooCommerce order id is stored as the external ID, while the
								// log entries are keyed by the order number.
								itemTransactionGroup.ExternalID = doc.id.ToString();

								// Checked again because a missing sku can clear valid after the
								// tender check has passed.
								if (valid)
								{
									listItemTransactionGroup.Add(itemTransactionGroup);

									//Log de sucesso na leitura do documento
									ShopHelper sh = new ShopHelper();
									sh.AddSyncLog(new UX_SD_SyncLogs()
									{
										Key1 = "SHOP",
										Key2 = SyncController.SyncGUID.ToString(),
										Entity = "Document",
										EntityID = doc.number.ToString(),
										Value = $"Leitura {doc.number} ok."
									});
								}
							}
							else
							{
								//Log de erro na leitura do documento
								ShopHelper sh = new ShopHelper();
								// This branch is reached only when the TenderId mapping gives no
								// usable ID.
								sh.AddSyncLog(new UX_SD_SyncLogs()
								{
									Key1 = "SHOP",
									Key2 = SyncController.SyncGUID.ToString(),
									Entity = "Document",
									EntityID = doc.number.ToString(),
									Value = $"Erro parsing document. Payment method not found: {doc.payment_method}."
								});
							}
						}
						catch (Exception ex)
						{
							ShopHelper sh = new ShopHelper();
							// The sync log gets the message, the inner message and the stack
							// trace, and the same exception also goes to the application logger
							// below.
							sh.AddSyncLog(new UX_SD_SyncLogs()
							{
								Key1 = "SHOP",
								Key2 = SyncController.SyncGUID.ToString(),
								Entity = "Document",
								EntityID = doc.number.ToString(),
								Value = $"Erro na sincronização do documento {doc.number}. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}",
							});
							eCommerce.SmartApp.Logger.Error(ex);
						}
					});
				}
			}
		}
	}
}
