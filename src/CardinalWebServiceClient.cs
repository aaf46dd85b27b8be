/*
 * Reports delivery events for order items and completed service orders to a SOAP endpoint through
 * the generated EnterpriseEndpointService proxy, building each request from the rows of a
 * DataTable. Settings arrive either as explicit arguments or from Configuration. They set the
 * proxy URL and the SystemName that each activity call sends. OrderItemActivityUpdate makes one
 * call per row, while ServiceOrdersUpdate folds all rows into a single serviceOrders call with one
 * recipient and one signature. Both return an empty string on success, and otherwise a message
 * taken from an exception or from the SOAP fault detail. Both turn row timestamps plus a minutes
 * offset into DateTime values through GetLocalDateTimeKindFromString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LordeVan.XStream.Library.WebReference;
using System.Xml;
using System.Web.Services.Protocols;

using System.Xml.Serialization;
using System.Data;

namespace LordeVan.XStream.Library
{
    public class CardinalWebServiceClient : HostContact
    {
        /// <summary>
        /// Exposes the static logger declared at the end of the class; Log and _log refer to the
        /// same instance.
        /// </summary>
        private static log4net.ILog Log { get { return _log; } }

        /// <summary>
        /// Proxy created once in the constructor; its Url is the endpoint that both update methods
        /// send through.
        /// </summary>
        private EnterpriseEndpointService ees;
        /// <summary>
        /// Sent as arg1 of each addOrderItemActivity call; the service orders call does not carry
        /// it.
        /// </summary>
        private string strSystemName;
        public string SystemName
        {
            get { return strSystemName; }
            set { strSystemName = value; }
        }
        /// <summary>
        /// Reads and writes the proxy URL directly; an exception while setting it is logged and not
        /// rethrown, so callers get no signal of it.
        /// </summary>
        public string WebServiceURL
        {
            get { return this.ees.Url; }
            set {  
                try 
                { 
                    this.ees.Url = value; 
                }
                catch (System.Net.WebException we)
                {
                    _log.Error("CardinalWebServiceClient", we);
                }
                catch (Exception exe)
                {
                    _log.Error("CardinalWebServiceClient", exe);
                }

            }

        }
        /// <summary>
        /// The proxy must exist before any setting is applied, because WebServiceURL reads and
        /// writes its Url.
        /// </summary>
        public CardinalWebServiceClient()
        {
            ees = new EnterpriseEndpointService();
            Initialize();
        }
        private void Initialize()
        {
        }
        /// <summary>
        /// Applies the common settings through the base overload first, then the endpoint URL and
        /// the system name. An exception in either step is logged and not rethrown, and if the URL
        /// assignment throws, the system name is left unchanged.
        /// </summary>
        public void UpdateSettings(string strUsername, string strPassword, DateTime objUpdateTime, int intTier1Attempts, int intTier2Attempts, int intTier3Attempts, int intTier1MinuteDelay, int intTier2MinuteDelay, int intTier3MinuteDelay, int intTierDefaultDelay, string strURL, string strSystemName)
        {
            UpdateSettings(strUsername, strPassword, objUpdateTime, intTier1Attempts, intTier2Attempts, intTier3Attempts, intTier1MinuteDelay, intTier2MinuteDelay, intTier3MinuteDelay, intTierDefaultDelay);
            try 
            { 
                this.ees.Url = strURL;
                this.SystemName = strSystemName;
            }
            catch (System.Net.WebException we)
            {
                _log.Error("CardinalWebServiceClient", we);
            }
            catch (Exception exe)
            {
                _log.Error("CardinalWebServiceClient", exe);
            }
        }
        /// <summary>
        /// Loads the endpoint URL and system name from Configuration, using an empty string when a
        /// setting is absent; the URL goes through the WebServiceURL setter, so a failure there is
        /// logged rather than thrown.
        /// </summary>
        public override void UpdateSettings()
        {
            this.WebServiceURL = Configuration.GetSetting("WebServiceURL") ?? "";
            this.SystemName = Configuration.GetSetting("SystemName") ?? "";
        }

        /// <summary>
        /// Sends strActivity for every row of dtCardinal and returns an empty string when all calls
        /// succeed or the table has no rows; each row must supply lineNumber, effectiveDatetime,
        /// TimeStampOffset, scanned, ScanTime, palletNumber and ManualScan.
        /// </summary>
        public string OrderItemActivityUpdate(string strActivity, DataTable dtCardinal)
        {
            string strRetVal = "";

            // Each row is sent in its own call; a failed row's text is kept when later rows
            // succeed, so the entry fails (with the last failure's text) when any row fails.
            foreach (DataRow dr in dtCardinal.Rows)
            {
                try
                {
                    addOrderItemActivity addOrderItem = new addOrderItemActivity();
                    orderItemActivity oia = new orderItemActivity();

                    oia.activity = strActivity;
                    oia.lineNumber = dr["lineNumber"].ToString();
                    // The timestamp text gets the row's minutes offset appended before parsing;
                    // text that DateTime.Parse cannot read throws, and only this row fails.
                    oia.effectiveDatetime = GetLocalDateTimeKindFromString(dr["effectiveDatetime"].ToString(), dr["TimeStampOffset"].ToString());
                    oia.effectiveDatetimeSpecified = true;
					// Scanned is read from the row only when both scanned and ScanTime are
					// present. Its text must be an integer, so "0" gives false, "1" or "2" give
					// true, and text such as "True" makes int.Parse throw and fails the row.
					if (!dr.IsNull("scanned") && !dr.IsNull ("ScanTime"))
					{
						oia.scanned = System.Convert.ToBoolean(int.Parse(dr["scanned"].ToString()));
					} else
					{
						oia.scanned = false;
					}
					// The specified flags make the XML serializer write these values even when
					// they are false; without them the fields would be left out of the message.
					oia.scannedSpecified = true;
					// PALLET is chosen only when palletNumber is non-blank and ManualScan parses
					// to 2. For example, palletNumber "P9" with ManualScan "2" gives PALLET, while
					// ManualScan "1", an empty ManualScan or a blank palletNumber gives ITEM.
					if (!string.IsNullOrEmpty(dr["palletNumber"].ToString().Trim()))
					{
						int iManScan = -1;
						if (int.TryParse(dr["ManualScan"].ToString(), out iManScan))
						{
							if (iManScan == 2)
							{
								oia.serviceLevel = "PALLET";
							}
							else
							{
								oia.serviceLevel = "ITEM";
							}
						}
						else
						{
							oia.serviceLevel = "ITEM";
						}
					}
					else
					{
						oia.serviceLevel = "ITEM";
					}
                    addOrderItem.arg0 = oia;
                    addOrderItem.arg1 = this.SystemName;

                    // A failure of this call is caught below, and the loop goes on with the next
                    // row.
                    ees.addOrderItemActivity(addOrderItem);
                }
                catch (System.Net.WebException exe)
                {
                    Log.Error(exe.Message, exe);
                    strRetVal = exe.Message;
                }
                // A SOAP fault without a detail element is handled below, as any other error.
                catch (SoapException exe) when (exe.Detail != null)
                {
                    Log.Error(exe.Message, exe);
                    string strCode = exe.Code.Name;
                    // The fault detail is loaded as its own document so the
                    // EMobileServiceException element can be found by XPath with a prefixed
                    // namespace. A matching element yields "errorCode message", for example "E42
                    // Line not found", and a missing one yields the detail's raw XML.
                    XmlDocument doc = new XmlDocument();
                    // A null XmlResolver stops the document from fetching external DTDs or
                    // entities while it loads the fault text.
                    doc.XmlResolver = null;
                    doc.LoadXml(exe.Detail.OuterXml);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("ns2", "http://webservice.emobile.airversent.com/");
                    XmlNode errorNode = doc.SelectSingleNode("detail/ns2:EMobileServiceException", nsmgr);
                    if (errorNode != null)
                    {
                        XmlNode node = null;
                        string strErrCode = "";
                        string strErrMsg = "";
                        // errorCode and message are looked up as unprefixed children, so they
                        // match only elements in no namespace. A missing child leaves its part
                        // empty, so a fault with only a message gives a leading space, as in " Bad
                        // line".
                        node = errorNode.SelectSingleNode("errorCode", nsmgr);
                        if (node != null)
                        {
                            strErrCode = node.InnerText;
                        }
                        node = errorNode.SelectSingleNode("detail", nsmgr);
                        if (node != null)
                        {
                            string strErrDetails = node.InnerText;
                        }
                        node = errorNode.SelectSingleNode("message", nsmgr);
                        if (node != null)
                        {
                            strErrMsg = node.InnerText;
                        }
                        strRetVal = strErrCode + " " + strErrMsg;
                    }
                    else
                    {
                        strRetVal = exe.Detail.OuterXml;
                    }
                }
                catch (Exception exe)
                {
                    Log.Error(exe.Message, exe);
                    strRetVal = exe.Message;
                }
            }
            return strRetVal;
        }

        /// <summary>
        /// Builds one orderService per invoice found in the row descriptions and sends all of them
        /// in one serviceOrders call, together with one recipient, one signature and one completion
        /// time. A failure while reading a row or an invoice is logged and recorded, but the
        /// remaining orders still go out. A failure of the call itself, or of anything after the
        /// row loop, ends the method with that error's message.
        /// </summary>
        public string ServiceOrdersUpdate(DataTable dtCardinal)
        {
            string strRetVal = "";
            string strPOD = null;
            string strSig = null;
            string strStopStatusCode = null;
            string strStopStatusComment = null;
            try
            {
                ArrayList alOrders = new ArrayList();

                recipient reconRecipient = new recipient();
                serviceOrders so = new serviceOrders();

                foreach (DataRow dr in dtCardinal.Rows)
                {

                    try
                    {
                        // Only a code starting with CH counts, and every CH in it is removed, so
                        // "CH12" becomes "12"; once set, later rows do not replace it.
                        if (!dr.IsNull("StopStatusCode") && string.IsNullOrEmpty(strStopStatusCode) && dr["StopStatusCode"].ToString().StartsWith("CH"))
                        {
                            strStopStatusCode = dr["StopStatusCode"].ToString().Replace("CH", "");
                            strStopStatusComment = dr["StopStatusComment"].ToString();
                        }
                        string strDescription = dr["description"].ToString();
                        string strFullASN = dr["fullASNBarcode"].ToString();

                        // The business unit is the two characters at positions 10 and 11 of the
                        // ASN barcode and prefixes every order number of this row; a barcode
                        // shorter than 12 characters throws, and the row is skipped with its error
                        // recorded.
                        string strBusUnit = strFullASN.Substring(10, 2);
                        string[] arrInvoices = null;
                        if (strDescription.Contains("Invoice:"))
                        {
                            int intLastComma = strDescription.IndexOf(',');
                            // Invoice is the text between the 8-character "Invoice:" label and the
                            // first comma; for example "Invoice: 4471, box 2" gives 4471. A
                            // description without a comma throws, and the row's error is returned.
                            string strInvoice = strDescription.Substring(8, intLastComma - 8).Trim();
                            // For MULTI, the invoices column is split on commas, with the entries
                            // kept untrimmed, when its trimmed text is at least 7 characters;
                            // otherwise the ASN barcode from position 13 onward is the single
                            // invoice.
                            if (strInvoice == "MULTI")
                            {
                                string strInvoices = dr["invoices"].ToString();
                                if (strInvoices.Trim().Length >= 7)
                                {
                                    arrInvoices = strInvoices.Split(',');
                                }
                                else
                                {
                                    arrInvoices = new string[] { strFullASN.Substring(13) };
                                }
                            }
                            else
                            {
                                arrInvoices = new string[] { strInvoice };
                            }
                        }
                        else
                        {
                            // A description without the Invoice: label skips the row without
                            // recording any error.
                            continue;
                        }
                        if (arrInvoices != null)
                        {
                            foreach (string strInvoice in arrInvoices)
                            {
                                try
                                {
                                    orderService os = new orderService();
                                    orderItemService ois = new orderItemService();
                                    // The order number is the business unit followed by the
                                    // invoice, so "07" and "4471" give "074471".
                                    os.orderNumber = (strBusUnit + strInvoice);
                                    // A scanned row is accepted with quantity 1. An unscanned row
                                    // with a ParcelStatusCode is accepted with quantity 0 and a
                                    // reason: the code minus CH, with its comment as the note,
                                    // when it starts with CH, and otherwise the fixed reason code.
                                    // An unscanned row with no parcel status is accepted with
                                    // quantity 1 and scanned false.
                                    if (!dr.IsNull("scanned") && !dr.IsNull("ScanTime"))
                                    {
                                        ois.acceptedQuantity = System.Convert.ToDecimal(1);
                                        // Scanned may be any integer or bit column; zero means false.
                                        if (System.Convert.ToInt32(dr["Scanned"]) == 0)
                                            ois.scanned = false;
                                        else
                                            ois.scanned = true;
                                    }
                                    else
                                    {
                                        if (!dr.IsNull("ParcelStatusCode"))
                                        {
                                            if (dr["ParcelStatusCode"].ToString().StartsWith("CH"))
                                            {
                                                ois.reasonCode = dr["ParcelStatusCode"].ToString().Replace("CH", "");
                                                ois.note = dr["ParcelStatusComment"].ToString();
                                            }
                                            else
                                            {
                                                ois.reasonCode = "001565";
                                            }
                                            ois.acceptedQuantity = 0;
                                        }
                                        else
                                        {
                                            ois.acceptedQuantity = 1;
                                        }
                                        ois.scanned = false;
                                    }
                                    ois.scannedSpecified = true;
                                    ois.acceptedQuantitySpecified = true;
                                    ois.expectedQuantity = System.Convert.ToDecimal(1);
                                    ois.expectedQuantitySpecified = true;
                                    ois.lineNumber = dr["lineNumber"].ToString();
                                    // POD and SignatureImage come from the first row with a
                                    // non-empty value; they are read inside the invoice loop, so a
                                    // row that produced no invoices never supplies them.
                                    if (string.IsNullOrEmpty(strPOD) && !dr.IsNull("POD"))
                                    {
                                        strPOD = dr["POD"].ToString();
                                    }
                                    if (string.IsNullOrEmpty(strSig) && !dr.IsNull("SignatureImage"))
                                    {
                                        strSig = dr["SignatureImage"].ToString();
                                    }
					
							
                                    // Same PALLET or ITEM choice as in OrderItemActivityUpdate,
                                    // here set as the enum with its specified flag set in every
                                    // branch.
                                    if (!string.IsNullOrEmpty(dr["palletNumber"].ToString().Trim()))
                                    {
                                        int iManScan = -1;
                                        if (int.TryParse(dr["ManualScan"].ToString(), out iManScan))
                                        {
                                            if (iManScan == 2)
                                            {
                                                ois.serviceLevel = LordeVan.XStream.Library.WebReference.serviceLevelTypes.PALLET;
                                                ois.serviceLevelSpecified = true; ;
                                            }
                                            else
                                            {
                                                ois.serviceLevel = LordeVan.XStream.Library.WebReference.serviceLevelTypes.ITEM;
                                                ois.serviceLevelSpecified = true; ;
                                            }
                                        }
                                        else
                                        {
                                            ois.serviceLevel = LordeVan.XStream.Library.WebReference.serviceLevelTypes.ITEM;
                                            ois.serviceLevelSpecified = true; ;
                                        }
                                    }
                                    else
                                    {
                                        ois.serviceLevel = LordeVan.XStream.Library.WebReference.serviceLevelTypes.ITEM;
                                        ois.serviceLevelSpecified = true; ;
                                    }

                                    // Each orderService carries exactly one item, so a row with
                                    // three invoices yields three orders that share the row's line
                                    // number and quantities.
                                    os.orderItemService = new orderItemService[] { ois };
                                    alOrders.Add(os);
                                }
                                catch (Exception exe)
                                {
                                    Log.Error(exe.Message, exe);
                                    strRetVal = exe.Message;
                                }
                            }
                        }
                    }
                    catch (Exception exe)
                    {
                        Log.Error(exe.Message, exe);
                        strRetVal = exe.Message;
                    }
                }
                string strFirstName;
                string strLastName;
                strFirstName = "";
                strLastName = "";

                // POD splits at its first space into first and last name, so "A B C" gives "A" and
                // "B C". A POD without a space is all first name, and any part left empty becomes
                // ".".
                if (!string.IsNullOrEmpty(strPOD))
                {
                    if (strPOD.Contains(" "))
                    {
                        strFirstName = strPOD.Substring(0, strPOD.IndexOf(" ")).Trim();
                        strLastName = strPOD.Substring(strFirstName.Length).Trim() ?? "";
                    }
                    else
                    {
                        strFirstName = strPOD.Trim();
                    }
                }
                if (string.IsNullOrEmpty(strFirstName))
                {
                    strFirstName = ".";
                }
                if (string.IsNullOrEmpty(strLastName))
                {
                    strLastName = ".";
                }
                reconRecipient.firstName = strFirstName;
                reconRecipient.lastName = strLastName;

                byte[] bytImage = null;
                signature sig = new signature();

                // The signature text is converted to 1-bit JPEG bytes; an exception there goes to
                // the outer handler, and no call is made.
                if (!string.IsNullOrEmpty(strSig))
                {
                    ImageHandler ih = new ImageHandler();
                    bytImage = ih.SVGtoJPG1bpp(strSig);
                }

                // The signature image takes precedence, and the stop status reason and comment are
                // used only when there is no image. The signature object is attached either way,
                // and it is empty when there is no image.
                if (bytImage != null)
                {
                    sig.content = bytImage;
                    sig.format = imageFormats.JPG;
                    sig.formatSpecified = true;
                }
                else if (!String.IsNullOrEmpty(strStopStatusCode))
                {
                    reconRecipient.signatureReasonCode = strStopStatusCode;
                    reconRecipient.note = strStopStatusComment;
                }
                reconRecipient.signature = sig;
                // No call is made when no orders were built; the method then returns an empty
                // string, or the error of a row it could not read.
                if (alOrders.Count > 0)
                {
                    orderService[] services = new orderService[alOrders.Count];
                    alOrders.CopyTo(services);

                    so = new serviceOrders();
                    so.arg0 = services;
                    so.arg1 = reconRecipient;
                    // Completion time and its offset come from the first table row only, whether
                    // or not that row produced an order.
                    so.arg3 = GetLocalDateTimeKindFromString(dtCardinal.Rows[0]["CompletedTime"].ToString(), dtCardinal.Rows[0]["TimeStampOffset"].ToString());
                    so.arg3Specified = true;

                    ees.serviceOrders(so);
                }
            }
            // A SOAP fault without a detail element is handled below, as any other error.
            catch (SoapException sexe) when (sexe.Detail != null)
            {
                // Same fault detail parsing as in OrderItemActivityUpdate; here it reports a
                // failure of the single serviceOrders call.
                string strCode = sexe.Code.Name;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sexe.Detail.OuterXml);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns2", "http://webservice.emobile.airversent.com/");
                XmlNode errorNode = doc.SelectSingleNode("detail/ns2:EMobileServiceException", nsmgr);
                if (errorNode != null)
                {
                    XmlNode node = null;
                    string strErrCode = "";
                    string strErrMsg = "";
                    node = errorNode.SelectSingleNode("errorCode", nsmgr);
                    if (node != null)
                    {
                        strErrCode = node.InnerText;
                    }
                    node = errorNode.SelectSingleNode("detail", nsmgr);
                    if (node != null)
                    {
                        string strErrDetails = node.InnerText;
                    }
                    node = errorNode.SelectSingleNode("message", nsmgr);
                    if (node != null)
                    {
                        strErrMsg = node.InnerText;
                    }
                    strRetVal = strErrCode + " " + strErrMsg;
                }
                else
                {
                    strRetVal = sexe.Detail.OuterXml;
                }

            }
            catch (Exception exe)
            {
                Log.Error(exe.Message, exe);
                strRetVal = exe.Message;
            }
            return strRetVal;
        }

        /// <summary>
        /// Gives a row timestamp that has no zone a zone designator built from an offset in
        /// minutes; an empty or non-numeric offset leaves the text as it is, so it is read as local
        /// time.
        /// </summary>
        public DateTime GetLocalDateTimeKindFromString(string stringDateToParse, string offset)
        {
            int iMinutesOffset;
            if (!string.IsNullOrEmpty(offset) && Int32.TryParse(offset, out iMinutesOffset))
            {
                //minutes
                int iMinutes = Math.Abs(iMinutesOffset) % 60;

                int iHours = Math.Abs(iMinutesOffset) / 60;
                // The offset in minutes is appended as a signed hours:minutes zone; for example
                // 2023-01-05T10:00:00 with -300 becomes 2023-01-05T10:00:00-05:00 and with 0
                // 2023-01-05T10:00:00+00:00. A non-numeric offset is ignored.
                string strGMTOffsetTime = string.Format("{0}{1}:{2}", iMinutesOffset < 0 ? "-" : "+", iHours.ToString().PadLeft(2, '0'), iMinutes.ToString().PadLeft(2, '0'));
                stringDateToParse += strGMTOffsetTime;
            }

            return GetLocalDateTimeKindFromString(stringDateToParse);
        }

        /// <summary>
        /// DateTime.Parse uses the current culture. Text with a zone is converted to local time and
        /// marked Local. Text without a zone keeps its clock value and is marked Local instead of
        /// Unspecified.
        /// </summary>
        public DateTime GetLocalDateTimeKindFromString(string stringDateToParse)
        {
            DateTime dtParsed = DateTime.Parse(stringDateToParse);
            if (dtParsed.Kind == DateTimeKind.Unspecified)
            {
                dtParsed = DateTime.SpecifyKind(dtParsed, DateTimeKind.Local);
            }
            return dtParsed;
        }

        /// <summary>
        /// Single logger for the class, shared by every instance through Log and _log.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CardinalWebServiceClient));
    }
}
