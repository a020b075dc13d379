/*
 * Talks to a Zebra printer's built-in web server to render ZPL as PNG. The constructor fetches the
 * printer's home page to confirm the model heading and reads the printer's name, its resolution
 * and whether its pages live under /printer; otherwise it throws. ZplToPngAndLabel optionally adds
 * a label outline and posts the ZPL to the printer's preview form. It then reads the generated
 * image name from the returned page and downloads that PNG, falling back to a built-in placeholder
 * image.
 */
using HtmlAgilityPack;
using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace zplconverter
{
    public class ZebraPrinter
    {
        #region "Fields"
        private string _name;
        private string _address;
        private int _resolution;
        private string _urlPrefix;
        #endregion

        #region "Properties"
        public string Name
        {
            get { return _name; }
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public int Resolution
        {
            get { return _resolution; }
            set { _resolution = value; }
        }

        public string UrlPrefix
        {
            get { return _urlPrefix; }
            set { _urlPrefix = value; }
        }
        #endregion

        #region "Constructor"

        public ZebraPrinter(string strNetworkAddress, int timeout)
        {
            string strServiceMenuUrlMobile = "http://" + strNetworkAddress;

            HtmlDocument document = new HtmlDocument();
            HtmlWeb htmlWeb = new HtmlWeb();

            // The caller's timeout applies to this page load only.
            htmlWeb.PreRequest += (webReq) =>
            {
                webReq.Timeout = timeout;
                return true;
            };

            try
            {
                document = htmlWeb.Load(strServiceMenuUrlMobile);
                try
                {
                    string _title = document.DocumentNode.SelectSingleNode("//body//h1").InnerText;
                    // A missing heading, a wrong title or a resolution that cannot be parsed lands
                    // in the inner catch and becomes the not-a-Zebra message. The outer catch
                    // rethrows that message and any load failure as a plain exception with the
                    // same text.
                    if (!_title.Contains("Zebra Technologies\r\n"))
                    {
                        throw new Exception();
                    }
                    _name = _title.Replace("Zebra Technologies\r\n", string.Empty);
                    // The resolution is the three characters right after the first '-' in the
                    // name, so a name containing "-300" gives 300; Substring throws if fewer than
                    // three characters follow.
                    _resolution = int.Parse(Name.Substring(Name.IndexOf('-') + 1, 3));
                    _address = strNetworkAddress;
                    // ResponseUri is the address after any redirect. When it contains "printer",
                    // every later request goes under /printer.
                    _urlPrefix = htmlWeb.ResponseUri.ToString().Contains("printer") ? "/printer" : null;
                }
                catch (Exception)
                {
                    throw new Exception(strNetworkAddress + @" address is not a Zebra printer, please check-it!");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region "Private Methods"
        private string PostZplAndReturnImageName(string zpl)
        {
            string strResponseHtml = null;
            HtmlDocument doc = new HtmlDocument();

            // Form-encoded so that '&', '+', '%' and '=' in the label reach the printer as written;
            // the %7E that Clean wrote for '~' is turned back first so it is encoded once.
            string data = "data=" + WebUtility.UrlEncode(zpl.Replace("%7E", "~"));
            data = data + "&dev=R";
            data = data + "&oname=UNKNOWN";
            data = data + "&otype=ZPL";
            data = data + "&prev=preview";
            data = data + "&pw=";
            // Posts to the printer's /zpl form with prev=preview, and the reply is an HTML page
            // rather than the image itself.
            strResponseHtml = HttpHelper.Post(@"http://" + _address + _urlPrefix + "/zpl", data);

            doc.LoadHtml(strResponseHtml);

            string xPath = "/html[1]/body[1]/div[1]/img[1]/@alt[1]";

            // The first image in the page's first div names the rendered file in its alt text. Two
            // leading and four trailing characters are cut off to get the name the png request
            // expects.
            string strImageName = doc.DocumentNode.SelectSingleNode(xPath).GetAttributeValue("alt", "").Substring(2);
            strImageName = strImageName.Substring(0, strImageName.Length - 4);

            return strImageName;
        }

        private Image LoadImageFromPrinter(string imageName)
        {
            string completeURL = "http://" + _address + _urlPrefix + "/png?prev=Y&dev=R&oname=" + imageName + "&otype=PNG";

            System.Drawing.Image image;
            try
            {
                // The stream stays open for the image's lifetime, as GDI+ reads from it later.
                image = System.Drawing.Image.FromStream(new MemoryStream(HttpHelper.Get(completeURL)));
            }
            catch (Exception)
            {
                // Any download or decoding failure returns the embedded nolabel image instead of
                // throwing, so the run still writes a file.
                image = new Bitmap(zplconverter.Properties.Resources.nolabel);
            }

            return image;
        }
        #endregion

        #region "Public Methods"

        public System.Drawing.Image ZplToPngAndLabel(string zpl, Int32 width, Int32 height, Int32 round)
        {
            // The outline is added only when both dimensions and the resolution are known.
            if (width != 0 && height != 0 && _resolution != 0)
            {
                Int32 _ppmm;

                // Converts common resolutions to dots per millimetre, which is about the dpi
                // divided by 25.4; 203 dpi gives 8. Other resolutions give 0, and so a zero-sized
                // box.
                switch (_resolution)
                {
                    case 600:
                        _ppmm = 24;
                        break;
                    case 300:
                        _ppmm = 12;
                        break;
                    case 200:
                    case 203:
                        _ppmm = 8;
                        break;
                    case 150:
                    case 152:
                        _ppmm = 6;
                        break;
                    default:
                        _ppmm = 0;
                        break;
                }

                // Builds a ^GB box with a 1-dot black border. For example, 100x50x2 at 203 dpi
                // gives ^GB800,400,1,B,2^FS.
                string _zplSize = string.Format(@"^GB{0},{1},1,B,{2}^FS", (width * _ppmm).ToString(), (height * _ppmm).ToString(), round.ToString());
                Int32 _idxStart = zpl.IndexOf("^XA");
                
                if(_idxStart >= 0)
                {
                    // The box is inserted just after the first ^XA, before the label's own
                    // commands.
                    zpl = zpl.Insert(_idxStart + 3, _zplSize);
                }
            }

            string realImageName = PostZplAndReturnImageName(zpl);
            Image image = LoadImageFromPrinter(realImageName);
            if (zpl.Contains("^POI"))
            {
                image.RotateFlip(RotateFlipType.Rotate180FlipNone);
            }
            return image;
        }
        #endregion
    }
}
