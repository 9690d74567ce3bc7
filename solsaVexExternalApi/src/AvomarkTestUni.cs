using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace solsaVex.ExternalApi
{
    /// <summary>
    /// Tests exécutés en condition réelle sur l'instance Avomark.
    ///
    /// AUTHENTIFICATION : sans mot de passe API, seul le REFRESH TOKEN permet
    /// de s'authentifier, en précisant l'identifiant du terminal.
    /// </summary>
    [TestClass]
    public class AvomarkTestUni
    {
        static readonly string Host = Environment.GetEnvironmentVariable("AVOMARK_HOST") ?? "https://api360.avomark.fr"; // instance de test
        const string Username = "loy_demo";
        const string Password = "";
        const string Terminal = "9484"; // identifiant du terminal : requis pour un refresh token
        /// <summary>Refresh token de repli : le fichier RefreshTokenFile prime sur cette constante.</summary>
        const string RefreshToken = "";

        /// <summary>INTERRUPTEUR DE SÉCURITÉ.
        /// L'amorçage est une action UNIQUE en conditions réelles : cet appel ne
        /// fonctionne qu'une seule fois par terminal. Laisser false sauf quand vous
        /// êtes prêt : passer à true, exécuter le test, recopier le jeton affiché
        /// dans la console, puis repasser à false.</summary>
        const bool AutoriserAmorcageTerminal = false;

        const string CarteTest = ""; // numéro d'une carte fidélité existante sur le magasin
        const string CodeClientTest = ""; // code client interne d'un compte fidélité existant

        /// <summary>Fichier de conservation du refresh token (identique à celui de l'appli).</summary>
        const string RefreshTokenFile = @"c:\etc\Polaris\avomark\avomark_refresh_token.txt";

        /// <summary>
        /// This runs before every test, so each test and the application share one token file.
        /// </summary>
        [TestInitialize]
        public void Init()
        {
            // les tests écrivent au même endroit que l'appli : un renouvellement de
            // jeton effectué ici reste valable pour Polaris (et inversement)
            AvomarkApi.RefreshTokenFilePath = RefreshTokenFile;
        }

        /// <summary>Source du refresh token : fichier d'abord, constante de repli
        /// ensuite.</summary>
        static string LireRefreshToken()
        {
            // The file comes first because each renewal rewrites it, while the constant only holds
            // a fallback value. An empty or missing file gives way to the constant, and the result
            // is never null, so callers can test Length.
            var enregistre = AvomarkApi.LoadRefreshTokenFromFile();
            if (!string.IsNullOrEmpty(enregistre))
                return enregistre;
            return RefreshToken ?? "";
        }

        static void EcrireRefreshToken(string token)
        {
            // An empty token is ignored so that a call returning no token never overwrites a
            // stored one.
            if (string.IsNullOrEmpty(token)) return;
            try { AvomarkApi.SaveRefreshTokenToFile(token); }
            catch (Exception ex)
            {
                // une perte de jeton est grave : on le dit haut et fort
                System.Console.WriteLine("ATTENTION : refresh token NON enregistré (" + ex.Message + ").");
                // The token is printed in full so it can be copied by hand when the file write
                // fails. Losing it would leave no refresh token to authenticate with.
                System.Console.WriteLine("Conservez-le manuellement : " + token);
            }
        }

        /// <summary>Authentification possible : un refresh token s'il est
        /// connu, sinon un mot de passe API.</summary>
        static bool AuthPossible
        {
            // Either means is enough. The refresh token is read from the file on every call, so a
            // file filled in between tests is picked up without a restart.
            get { return LireRefreshToken().Length > 0 || Password.Length > 0; }
        }

        static AvomarkApi CreerApiAuthentifiee()
        {
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            // The file value takes priority over the RefreshToken constant. Setting it before
            // Authenticate makes the client try the renewed token first.
            api.RefreshToken = LireRefreshToken(); // préférer le jeton renouvelé dans le fichier
            var token = api.Authenticate();
            Assert.IsNotNull(token, "L'authentification n'a pas retourné de résultat.");
            Assert.IsFalse(string.IsNullOrEmpty(token.AccessToken), "Aucun access_token retourné.");
            // This saves whatever token the client holds after Authenticate, so a renewal during
            // authentication is not lost. An empty token is never written, which leaves the
            // previous file content in place.
            EcrireRefreshToken(api.RefreshToken);
            return api;
        }

        // ---------------------------------------------------------------
        [TestMethod]
        public void TestPing()
        {
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            Assert.IsNotNull(api.Ping());
        }

        /// <summary>AMORÇAGE TERMINAL : obtention du REFRESH TOKEN (action unique).
        /// Cet appel ne fonctionne qu'UNE SEULE FOIS en conditions réelles.
        /// Recopier le refresh token affiché dans la console, puis ne plus le
        /// rejouer. Ce n'est pas un test de non-regression de routine.</summary>
        [TestMethod]
        public void TestBootstrapTerminal()
        {
            // While the switch is off, this call ends the test before anything else runs.
            if (!AutoriserAmorcageTerminal)
                Assert.Inconclusive("Amorçage désactivé. Cet appel ne fonctionne qu'une"
                    + " seule fois : passer AutoriserAmorcageTerminal à true uniquement"
                    + " quand vous êtes prêt.");
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            var cfg = api.GetTerminalAutoConfiguration(Terminal);
            Assert.IsNotNull(cfg, "Aucune configuration retournée pour le terminal " + Terminal + ".");

            // on rend le contenu lisible dans la sortie
            EcrireRefreshToken(cfg.RefreshToken);
            System.Console.WriteLine("=== Amorçage terminal " + Terminal + " ===");
            System.Console.WriteLine("id             : " + cfg.Id);
            System.Console.WriteLine("shopId         : " + cfg.ShopId);
            System.Console.WriteLine("login          : " + cfg.Login);
            System.Console.WriteLine("password       : " + cfg.Password);
            System.Console.WriteLine("refresh_token  : " + cfg.RefreshToken);
            System.Console.WriteLine("=== À RECOPIER MAINTENANT : le rejeu de cet appel n'est pas garanti ===");

            // l'un des deux moyens de se connecter doit être fourni
            Assert.IsTrue(!string.IsNullOrEmpty(cfg.RefreshToken)
                       || !string.IsNullOrEmpty(cfg.Password),
                "Ni refresh token ni mot de passe retournés : le terminal"
                + " n'est probablement pas activé côté support Avomark.");
        }

        /// <summary>Chemin normal en production : renouvellement du jeton d'accès
        /// depuis le refresh token.</summary>
        [TestMethod]
        public void TestGetTokenByRefresh()
        {
            var refresh = LireRefreshToken();
            // The test stops as inconclusive rather than failing when no token is available from
            // the file or the constant.
            if (refresh.Length == 0)
                Assert.Inconclusive("Aucun refresh token. Déposez le jeton avkr_... dans le fichier : " + RefreshTokenFile);

            var api = new AvomarkApi(Host, Username, Password, Terminal);
            var token = api.GetTokenByRefresh(refresh);
            Assert.IsNotNull(token);
            Assert.IsFalse(string.IsNullOrEmpty(token.AccessToken), "Aucun access_token retourné.");
            // The client must keep the access token it received, because later calls on the same
            // instance rely on it.
            Assert.AreEqual(token.AccessToken, api.AccessToken);
            // The refresh token is read back from api.RefreshToken rather than from token, and
            // saved after every renewal, so the next run and the till both start from the newest
            // token in the shared file.
            EcrireRefreshToken(api.RefreshToken); // le serveur change le jeton : il FAUT le re-sauvegarder
            System.Console.WriteLine("access_token obtenu, expire dans " + token.ExpiresIn + " s");
            // This prints True when the server issued a different refresh token from the one sent.
            System.Console.WriteLine("refresh token renouvelé : " + (token.RefreshToken != refresh));
            System.Console.WriteLine("jeton conservé dans : " + RefreshTokenFile);
        }

        /// <summary>Authentification par mot de passe API.</summary>
        [TestMethod]
        public void TestGetToken()
        {
            // Without an API password this mode cannot run; refresh-token mode is tested
            // separately.
            if (Password.Length == 0)
                Assert.Inconclusive("Aucun mot de passe API : utiliser le mode refresh token (TestGetTokenByRefresh).");
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            var token = api.GetToken();
            Assert.IsNotNull(token);
            Assert.IsFalse(string.IsNullOrEmpty(token.AccessToken));
            // The token type is expected to be exactly "Bearer", compared case-sensitively.
            Assert.AreEqual("Bearer", token.TokenType);
            Assert.AreEqual(token.AccessToken, api.AccessToken);
        }

        [TestMethod]
        public void TestGetShops()
        {
            if (!AuthPossible) Assert.Inconclusive("Renseigner RefreshToken (ou Password) pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            var shops = api.GetShops();
            Assert.IsNotNull(shops);
        }

        [TestMethod]
        public void TestGetCards()
        {
            if (!AuthPossible) Assert.Inconclusive("Renseigner RefreshToken (ou Password) pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            var cards = api.GetCards();
            Assert.IsNotNull(cards);
        }

        [TestMethod]
        public void TestGetCardByNumber()
        {
            // This test needs an existing card number, because it reads that card on the live
            // service.
            if (!AuthPossible || CarteTest.Length == 0) Assert.Inconclusive("Renseigner RefreshToken (ou Password) et CarteTest pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            var card = api.GetCardByNumber(CarteTest);
            Assert.IsNotNull(card);
            // The card returned must carry the same number that was requested.
            Assert.AreEqual(CarteTest, card.Number);
        }

        [TestMethod]
        public void TestGetCustomerByCode()
        {
            if (!AuthPossible || CodeClientTest.Length == 0) Assert.Inconclusive("Renseigner RefreshToken (ou Password) et CodeClientTest pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            var code = api.GetCustomerByCode(CodeClientTest);
            Assert.IsNotNull(code);
            Assert.IsNotNull(code.Id);
        }

        [TestMethod]
        public void TestSearchCustomers()
        {
            if (!AuthPossible) Assert.Inconclusive("Renseigner RefreshToken (ou Password) pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            // The last argument is passed as a string, "1". The three middle filters are left
            // null.
            var page = api.SearchCustomers("A", null, null, null, "1");
            Assert.IsNotNull(page);
        }

        /// <summary>Parcours complet création client -> carte fidélité virtuelle
        /// -> relecture -> mise à jour, en conditions réelles.</summary>
        [TestMethod]
        public void TestParcoursClient()
        {
            if (!AuthPossible) Assert.Inconclusive("Renseigner RefreshToken (ou Password) pour exécuter ce test.");
            var api = CreerApiAuthentifiee();

            var nouveau = new AvomarkApi.Customer
            {
                Civility = "Mr",
                Lastname = "TEST",
                Firstname = "Polaris",
                Mobile = "+33698765432",
                Email = "polaris.test@example.com",
                SmsAuthorized = true,
                EmailAuthorized = true,
                NoFidelity = false,
                IsActive = true,
                Rgpd = 1,
                Address = new AvomarkApi.Address
                {
                    Address1 = "3 Avenue Victor Hugo",
                    ZipCode = "33000",
                    City = "Bordeaux",
                    Country = "France"
                }
            };
            // This creates a real customer on the live service each time the test runs; repeated
            // runs add more test customers.
            var cree = api.CreateCustomer(nouveau, 0);
            Assert.IsNotNull(cree);
            // Id is nullable. It must be set here because the steps below use Id.Value.
            Assert.IsNotNull(cree.Id);

            // création d'une carte virtuelle pour le client créé
            var nouvelleCarte = api.AddVirtualCard(cree.Id.Value.ToString());
            Assert.IsNotNull(nouvelleCarte);
            Assert.IsFalse(string.IsNullOrEmpty(nouvelleCarte.Number));

            // relecture par le numéro de carte
            var carteRelue = api.GetCardByNumber(nouvelleCarte.Number);
            Assert.IsNotNull(carteRelue);
            Assert.AreEqual(nouvelleCarte.Number, carteRelue.Number);

            // mise à jour partielle (liste de réécritures)
            api.UpdateCustomer(cree.Id.Value.ToString(), new List<AvomarkApi.PatchOperation>
            {
                new AvomarkApi.PatchOperation("replace", "/city", "PARIS"),
                new AvomarkApi.PatchOperation("replace", "/lastname", "TEST2")
            });
        }

        // ---------------------------------------------------------------
        [TestMethod]
        public void TestCreationVente()
        {
            // A sale is attached to a card, so an existing card number is required.
            if (!AuthPossible || CarteTest.Length == 0) Assert.Inconclusive("Renseigner RefreshToken (ou Password) et CarteTest pour exécuter ce test.");
            var api = CreerApiAuthentifiee();

            var vente = new AvomarkApi.Sale
            {
                Receipt = "ABC-12345678",
                Comment = "Vente de test Polaris",
                Date = "2026-03-15T14:32:10.000Z",
                Purchases = new List<AvomarkApi.Purchase>
                {
                    new AvomarkApi.Purchase
                    {
                        // This is an operation with Id 1. Amount and Quantity are sent as given,
                        // so this line carries 15.00 and 2.
                        Operation = new AvomarkApi.Operation { Id = 1 },
                        Amount = 15.00m,
                        Quantity = 2,
                        Item = new AvomarkApi.Item { Code = "SKU-123456", Label = "T-Shirt" },
                        ItemType = new AvomarkApi.ItemType { Code = "TEXTILE", Label = "Vêtement" }
                    }
                }
            };
            // This records a real sale on the card CarteTest each time the test runs.
            var creee = api.CreateSale(CarteTest, vente);
            Assert.IsNotNull(creee);
            Assert.IsNotNull(creee.Id);

            // relecture de la vente créée
            var relue = api.GetSale(CarteTest, creee.Id.Value.ToString());
            Assert.IsNotNull(relue);
            // Id is compared as a nullable value, so it must match what the creation returned.
            Assert.AreEqual(creee.Id, relue.Id);
        }

        [TestMethod]
        public void TestGetVouchers()
        {
            if (!AuthPossible || CarteTest.Length == 0) Assert.Inconclusive("Renseigner RefreshToken (ou Password) et CarteTest pour exécuter ce test.");
            var api = CreerApiAuthentifiee();
            // The second argument is left null.
            var bons = api.GetVouchers(CarteTest, null);
            Assert.IsNotNull(bons);
        }

        /// <summary>Non-régression : un jeton déjà en place ne doit JAMAIS
        /// déclencher l'amorçage.</summary>
        [TestMethod]
        public void TestPasDAmorcageSiJetonPresent()
        {
            // Without a stored token the check below would prove nothing, so the test stops as
            // inconclusive instead of failing.
            if (string.IsNullOrEmpty(AvomarkApi.LoadRefreshTokenFromFile()))
                Assert.Inconclusive("Aucun jeton enregistré : rien à protéger pour ce test.");
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            // With a token on file, BootstrapIfNeeded must return false. The next assertion checks
            // that the token was loaded into the client.
            Assert.IsFalse(api.BootstrapIfNeeded(), "Un amorçage a été déclenché alors qu'un jeton existe déjà.");
            Assert.IsFalse(string.IsNullOrEmpty(api.RefreshToken), "Le jeton existant aurait dû être chargé.");
        }

        // ---------------------------------------------------------------
        [TestMethod]
        [ExpectedException(typeof(InvalidOperationException))]
        public void TestAuthenticateSansMoyen() // ni jeton ni mot de passe
        {
            // Empty password and empty terminal, with no RefreshToken set on the client, should
            // make Authenticate throw InvalidOperationException.
            var api = new AvomarkApi(Host, Username, "", "");
            api.Authenticate();
        }

        [TestMethod]
        [ExpectedException(typeof(InvalidOperationException))]
        public void TestAppelSansToken()
        {
            // No authentication is done here, so a data call on an unauthenticated client is
            // expected to throw InvalidOperationException.
            var api = new AvomarkApi(Host, Username, Password, Terminal);
            api.GetCardByNumber("12345678911");
        }
    }
}
