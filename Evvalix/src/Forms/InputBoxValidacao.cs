namespace Evvalix.Forms
{
    /// <summary>
    /// Validação aplicada ao valor informado no InputBox
    /// </summary>
    public enum InputBoxValidação { Nada, StringMaiusculas, StringMinusculas, StringEmail, Positivo, ZeroOuPositivo, SomenteData, DataMaximaHoje, DataMinimaHoje }
}
