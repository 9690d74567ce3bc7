/*
 * Holds a text filter setting, serialisable to XML, defaulting to empty.
 */
namespace norteRo.Utilitaire
{
    public  class ParametreCtrlNegatif: TemplateObjet.SerializableXml<ParametreCtrlNegatif>
    {
        public string Filtre = "";
    }
}
