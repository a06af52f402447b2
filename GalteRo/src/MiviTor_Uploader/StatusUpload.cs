/*
 * Stages and outcomes an upload can report, from connecting through sending to disconnecting.
 */
namespace MiviTor_Uploader
{
    public enum StatusUpload { Conectando, Conectado, Mensagem, Erro, Enviando, Enviado, Desconectado }
}
