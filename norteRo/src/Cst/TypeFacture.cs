namespace norteRo.Cst
{
    /// <summary>Type de facture, enregistré dans facture.type.</summary>
    public enum TypeFacture
    {
        Normal,
        Avoir,
        Correction
    }

    /// <summary>Destinataire d'une facture.</summary>
    public enum TypeRecepteurFacture
    {
        Famille,
        Client,
        Magasin,
        Societe
    }
}
