/*
 * Tests the AvomarkApi client against a stub server whose address comes from the AVOMARK_HOST
 * environment variable, with assertions that rely on the stub's fixed data. Init gives each test
 * its own refresh-token file path, so a token saved by one test is never found by another.
 * Connecte returns a client already authenticated by password. Parametres stores terminal settings
 * in the database so that a new context reads them back. Statut turns an expected WebException
 * into the HTTP status the server sent. The tests cover password, refresh-token and bootstrap
 * authentication, then customers, cards, sales, vouchers, shops and a rejected token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using RepGestionBase;
using solsaVex.ExternalApi;

namespace norteRo.Tests
{
    /// <summary>Client Avomark contre le serveur de remplacement (stubs/AvomarkServeur, données donnees.json).</summary>
    [TestClass]
    public class AvomarkApiTests
    {
        /// <summary>
        /// Read once when the class loads; every client built in these tests targets this host.
        /// </summary>
        static readonly string Host = Environment.GetEnvironmentVariable("AVOMARK_HOST");
        /// <summary>
        /// Card number whose vouchers and sales exist in the stub data; the Avoirs test expects
        /// exactly three vouchers on it.
        /// </summary>
        const string Carte = "29000000017";

        [TestInitialize]
        public void Init()
        {
            // A new GUID folder under the temp directory means each test starts with no saved
            // refresh token; FichierDuRefreshToken and the bootstrap tests depend on that empty
            // start.
            AvomarkApi.RefreshTokenFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "avomark_refresh_token.txt");
        }

        static AvomarkApi Connecte()
        {
            // Terminal 9485 with its valid login and password; GetToken runs the password grant so
            // the returned client holds both an access and a refresh token.
            var api = new AvomarkApi(Host, "loy_9485", "Avo-9485-caisse", "9485");
            api.GetToken();
            return api;
        }

        /// <summary>Paramètres d'un terminal de caisse sans identifiants, enregistrés en base.</summary>
        static ContexteMetier Parametres(string terminal)
        {
            // Each Donnees.Contexte call opens a new context, so the values set here reach other
            // contexts only after Sauvegarde below.
            var ctx = Donnees.Contexte();
            ctx.UserParams.SetValue(AvomarkApi.ParamUse, true);
            ctx.UserParams.SetValue(AvomarkApi.ParamAdresseServeur, Host);
            ctx.UserParams.SetValue(AvomarkApi.ParamTerminal, terminal);
            // Empty login and password leave the terminal without credentials, which is what sends
            // CreateFromParams and BootstrapTerminal down the bootstrap path.
            ctx.UserParams.SetValue(AvomarkApi.ParamLogin, "");
            ctx.UserParams.SetValue(AvomarkApi.ParamPW, "");
            ctx.UserParams.Sauvegarde(ctx);
            return ctx;
        }

        static HttpStatusCode Statut(Action appel)
        {
            // Fails the test unless the call throws exactly WebException, then reads the status
            // code the server answered with.
            return ((HttpWebResponse)Assert.ThrowsExactly<WebException>(appel).Response).StatusCode;
        }

        [TestMethod]
        public void AuthentificationParMotDePassePuisRefresh()
        {
            var api = new AvomarkApi(Host, "loy_9485", "Avo-9485-caisse", "9485");
            var token = api.GetToken();
            Assert.AreEqual("Bearer", token.TokenType);
            Assert.AreEqual(token.AccessToken, api.AccessToken);

            // Kept so the test can prove the refresh grant hands back a different refresh token
            // and refuses the old one.
            string ancien = api.RefreshToken;
            var renouvele = api.GetTokenByRefresh();
            Assert.AreNotEqual(ancien, api.RefreshToken);
            Assert.AreEqual(renouvele.AccessToken, api.AccessToken);
            // le serveur fait tourner le refresh token : l'ancien ne sert plus
            Assert.AreEqual(HttpStatusCode.Unauthorized, Statut(() => api.GetTokenByRefresh(ancien)));
        }

        [TestMethod]
        public void AuthenticatePrefereLeRefreshTokenAuMotDePasse()
        {
            // The password is wrong but the refresh token comes from another live client; success
            // with LastBootstrap null shows Authenticate tries the refresh token before the
            // password and never bootstraps here.
            var api = new AvomarkApi(Host, "loy_9485", "mot de passe périmé", "9485") { RefreshToken = Connecte().RefreshToken };
            Assert.IsNotNull(api.Authenticate().AccessToken);
            Assert.IsNull(api.LastBootstrap);
        }

        [TestMethod]
        public void AuthenticateAmorceSeulementSansAucunMoyen()
        {
            var avecMotDePasse = new AvomarkApi(Host, "loy_9485", "Avo-9485-caisse", "9485");
            avecMotDePasse.Authenticate();
            Assert.IsNull(avecMotDePasse.LastBootstrap);

            // No login, no password and, thanks to the fresh file path, no saved token:
            // Authenticate falls back to bootstrap, and the stub returns login loy_9489 for
            // terminal 9489.
            var api = new AvomarkApi(Host, null, null, "9489");
            Assert.IsNotNull(api.Authenticate().AccessToken);
            Assert.AreEqual("loy_9489", api.LastBootstrap.Login);
            // le jeton reçu est conservé, puis renouvelé : le fichier garde le plus récent
            api.SaveRefreshToken();
            Assert.AreEqual(api.RefreshToken, AvomarkApi.LoadRefreshTokenFromFile());
            // A second client for the same terminal finds the saved token in the file, so
            // BootstrapIfNeeded reports that no bootstrap was needed.
            Assert.IsFalse(new AvomarkApi(Host, null, null, "9489").BootstrapIfNeeded());
        }

        [TestMethod]
        public void FichierDuRefreshToken()
        {
            // Null before anything is written; saving an empty string keeps the previous token,
            // and a file holding only whitespace reads back as null.
            Assert.IsNull(AvomarkApi.LoadRefreshTokenFromFile());
            AvomarkApi.SaveRefreshTokenToFile("avkr_1");
            AvomarkApi.SaveRefreshTokenToFile("");
            Assert.AreEqual("avkr_1", AvomarkApi.LoadRefreshTokenFromFile());
            File.WriteAllText(AvomarkApi.RefreshTokenFilePath, "  \n");
            Assert.IsNull(AvomarkApi.LoadRefreshTokenFromFile());
        }

        [TestMethod]
        public void AmorcageDuTerminalEnregistreLesIdentifiants()
        {
            var ctx = Parametres("9486");
            Assert.IsTrue(AvomarkApi.IsEnabled(ctx));
            // Bootstrap of terminal 9486 returns shop 101, writes the refresh token to the file
            // and stores the password in the database, checked here through a separate context.
            var terminal = AvomarkApi.BootstrapTerminal(ctx);
            Assert.AreEqual(101L, terminal.ShopId);
            Assert.AreEqual(terminal.RefreshToken, AvomarkApi.LoadRefreshTokenFromFile());
            Assert.AreEqual("Avo-9486-caisse", Donnees.Contexte().UserParams.GetString(AvomarkApi.ParamPW));

            // au démarrage suivant, le jeton du fichier authentifie et son remplaçant y est écrit
            var api = AvomarkApi.CreateFromParams(ctx);
            Assert.IsNull(api.LastBootstrap);
            Assert.AreNotEqual(terminal.RefreshToken, AvomarkApi.LoadRefreshTokenFromFile());
            Assert.AreEqual(api.RefreshToken, AvomarkApi.LoadRefreshTokenFromFile());
            // l'amorçage ne répond qu'une fois
            Assert.AreEqual(HttpStatusCode.NotFound, Statut(() => api.GetTerminalAutoConfiguration("9486")));
        }

        [TestMethod]
        public void CreateFromParamsAmorceEtEnregistreLesIdentifiants()
        {
            // Terminal 9487 has no credentials, so CreateFromParams bootstraps, stores the login
            // in the database and the refresh token in the file.
            var api = AvomarkApi.CreateFromParams(Parametres("9487"));
            Assert.IsNotNull(api.AccessToken);
            Assert.AreEqual("loy_9487", Donnees.Contexte().UserParams.GetString(AvomarkApi.ParamLogin));
            Assert.AreEqual(api.RefreshToken, AvomarkApi.LoadRefreshTokenFromFile());
        }

        [TestMethod]
        public void Clients()
        {
            var api = Connecte();
            var client = api.CreateCustomer(new AvomarkApi.Customer { Lastname = "MARTIN", Firstname = "Paul", Email = "paul.martin@example.com", Address = new AvomarkApi.Address { City = "Bordeaux" } }, 2);
            string id = client.Id.ToString();
            // Looking the new customer up by its code returns the same id with exactly one card.
            var code = api.GetCustomerByCode(client.Code);
            Assert.AreEqual(client.Id, code.Id);
            Assert.AreEqual(1, code.Cards.Length);

            // JSON Patch replace operations; reading back shows that /city ends up in
            // Address.City.
            api.UpdateCustomer(id, new List<AvomarkApi.PatchOperation> { new AvomarkApi.PatchOperation("replace", "/city", "PARIS"), new AvomarkApi.PatchOperation("replace", "/lastname", "MARTIN-DUPONT") });
            var relu = api.GetCustomerById(id);
            Assert.AreEqual("PARIS MARTIN-DUPONT", relu.Address.City + " " + relu.Lastname);
            // A lowercase partial name plus city must match this customer alone; Single throws on
            // zero or several matches.
            Assert.AreEqual(client.Id, api.SearchCustomers("martin-d", null, null, "PARIS").Single().Id);
        }

        [TestMethod]
        public void CartesFidelite()
        {
            var api = Connecte();
            var client = api.CreateCustomer(new AvomarkApi.Customer { Lastname = "LEROY" });
            // A virtual card added to the new customer is found by number with that customer id
            // and is listed by GetCards.
            var carte = api.AddVirtualCard(client.Id.ToString());
            Assert.AreEqual(client.Id, api.GetCardByNumber(carte.Number).CustomerId);
            CollectionAssert.Contains(api.GetCards(), carte.Number);
            api.SendVirtualCard(carte.Number, "0612345678");
            // Card number "0" does not exist in the stub, so sending it answers 404.
            Assert.AreEqual(HttpStatusCode.NotFound, Statut(() => api.SendVirtualCard("0", null)));
        }

        [TestMethod]
        public void VentesSurUneCarte()
        {
            var api = Connecte();
            // One sale on the shared card: receipt T-42, one voucher used, and one purchase of
            // quantity 2 at 15.
            var vente = api.CreateSale(Carte, new AvomarkApi.Sale
            {
                Receipt = "T-42",
                VouchersUsed = new[] { "AVR000502" },
                Purchases = new List<AvomarkApi.Purchase> { new AvomarkApi.Purchase { Operation = new AvomarkApi.Operation { Id = 1 }, Amount = 15m, Quantity = 2 } }
            });
            Assert.AreEqual("T-42", api.GetSale(Carte, vente.Id.ToString()).Receipt);
            Assert.AreEqual(2, api.GetVoucherByNumber("AVR000502").UsedTickoff);

            api.DeleteSale(Carte, vente.Id.ToString());
            // After DeleteSale the same id answers 404, proving the deletion reached the server.
            Assert.AreEqual(HttpStatusCode.NotFound, Statut(() => api.GetSale(Carte, vente.Id.ToString())));
        }

        [TestMethod]
        public void Avoirs()
        {
            var api = Connecte();
            Assert.AreEqual(3, api.GetVouchers(Carte).Length);
            // Voucher AVR000503 must be absent from the list of vouchers that can be ticked off
            // for "1001".
            CollectionAssert.DoesNotContain(api.GetVouchersCanBeTickoff(null, "1001").Select(v => v.Number).ToList(), "AVR000503");
            Assert.AreEqual(10m, api.GetVoucherByNumber("AVR000501").Amount);
        }

        [TestMethod]
        public void BoutiquesTerminalEtPing()
        {
            var api = Connecte();
            Assert.AreEqual(2, api.GetShops().Length);
            var terminal = api.GetTerminalInformations();
            // Terminal id and shop id joined into one string so a single assert checks both.
            Assert.AreEqual("9485 101", terminal.Id + " " + terminal.ShopId);
            StringAssert.StartsWith(api.Ping(), "pong");
        }

        [TestMethod]
        public void JetonRefuse()
        {
            // Unknown access token set directly with no login, password or terminal, so no
            // authentication runs and GetShops gets 401.
            var api = new AvomarkApi(Host, null, null, null) { AccessToken = "avka_inconnu" };
            Assert.AreEqual(HttpStatusCode.Unauthorized, Statut(() => api.GetShops()));
        }
    }
}
