/*
 * Downloads an image from a URL, decodes it and saves it as a JPEG file in the given folder,
 * returning the saved path. Any failure is rethrown as a single exception naming the URL, folder
 * and file name.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;

namespace MonitorIntegracaoFusion.Helpers
{
    public class ImageDownloadHelper
    {
        public static string DownloadAndSaveImage(string urlImagem, string caminhoGravacao, string nomeImagem)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    byte[] data = webClient.DownloadData(urlImagem);

                    using (MemoryStream mem = new MemoryStream(data))
                    {
                        // Decoding happens here, so bytes that are not a readable image fail
                        // before any folder or file is created.
                        using (var imagem = Image.FromStream(mem))
                        {
                            // Path where the image will be saved
                            string saveLocation = caminhoGravacao + "\\" + nomeImagem;
                            
                            Directory.CreateDirectory(caminhoGravacao);

                            // The file is always JPEG-encoded, whatever the source format or the
                            // extension in nomeImagem.
                            imagem.Save(saveLocation, ImageFormat.Jpeg);

                            return saveLocation;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the original exception's message is carried into the new exception.
                throw new Exception($"Não foi possivel realizar o download e/ou gravar a imagem para [URL imagem: {urlImagem}] | [Caminho de gravação: {caminhoGravacao}] | [Nome do arquivo: {nomeImagem}]. Erro: {e.Message}.");
            }
        }
    }
}
