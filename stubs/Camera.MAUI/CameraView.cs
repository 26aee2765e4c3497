// Stand-in de la cámara del teléfono (Camera.MAUI no se sirve): una sola cámara. Lo que se le pone
// delante (un texto, que entrega stubs/Host) se dibuja como código QR con ZXing.Net y se decodifica
// con ZXing.Net según BarCodeOptions; BarcodeDetected se lanza con lo decodificado.
using Camera.MAUI.ZXingHelper;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Camera.MAUI
{
    public class CameraInfo
    {
        public string Name { get; set; }
    }

    public class CameraView : View
    {
        public bool Encendida { get; private set; }
        public List<CameraInfo> Cameras { get; } = new();
        public CameraInfo Camera { get; set; }
        public bool BarCodeDetectionEnabled { get; set; }
        public int BarCodeDetectionFrameRate { get; set; }
        public BarcodeDecodeOptions BarCodeOptions { get; set; } = new();

        public event EventHandler CamerasLoaded;
        public event EventHandler<BarcodeEventArgs> BarcodeDetected;

        // Como en el teléfono, las cámaras se conocen cuando la vista recibe su handler.
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (Handler != null && Cameras.Count == 0)
            {
                Cameras.Add(new CameraInfo { Name = "Cámara trasera" });
                CamerasLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        public void ForceAutoFocus() { }

        public Task StartCameraAsync()
        {
            Encendida = Camera != null;
            return Task.CompletedTask;
        }

        public Task StopCameraAsync()
        {
            Encendida = false;
            return Task.CompletedTask;
        }

        // Una etiqueta puesta delante de la cámara: se dibuja como QR y se decodifica.
        public void MostrarEtiqueta(string texto)
        {
            if (!Encendida || !BarCodeDetectionEnabled)
            {
                return;
            }
            var matriz = new QRCodeWriter().encode(texto, BarcodeFormat.QR_CODE, 200, 200,
                new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" });
            var pixeles = new byte[matriz.Width * matriz.Height];
            for (int y = 0; y < matriz.Height; y++)
                for (int x = 0; x < matriz.Width; x++)
                    pixeles[y * matriz.Width + x] = matriz[x, y] ? (byte)0 : (byte)255;
            var imagen = new RGBLuminanceSource(pixeles, matriz.Width, matriz.Height, RGBLuminanceSource.BitmapFormat.Gray8);
            var lector = new BarcodeReaderGeneric
            {
                Options = new DecodingOptions
                {
                    TryHarder = BarCodeOptions.TryHarder,
                    PureBarcode = BarCodeOptions.PureBarcode,
                    PossibleFormats = BarCodeOptions.PossibleFormats.ToList()
                }
            };
            var resultados = BarCodeOptions.ReadMultipleCodes
                ? lector.DecodeMultiple(imagen)
                : lector.Decode(imagen) is Result uno ? new[] { uno } : null;
            if (resultados != null && resultados.Length > 0)
            {
                BarcodeDetected?.Invoke(this, new BarcodeEventArgs { Result = resultados });
            }
        }
    }
}

namespace Camera.MAUI.ZXingHelper
{
    public class BarcodeDecodeOptions
    {
        public bool ReadMultipleCodes { get; set; }
        public bool TryHarder { get; set; }
        public bool PureBarcode { get; set; }
        public IList<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }

    public class BarcodeEventArgs : EventArgs
    {
        public Result[] Result { get; init; }
    }
}
