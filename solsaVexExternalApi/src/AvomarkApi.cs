/*
 * Wraps a remote loyalty REST service for a point-of-sale terminal. It builds HttpWebRequest
 * objects, adds a Bearer access token to them, and maps the JSON bodies to the nested
 * data-contract classes. Authentication state lives on the instance: Authenticate uses a
 * refresh-token exchange or a password login, and when neither is available and a terminal id is
 * set, BootstrapIfNeeded first fetches an unauthenticated terminal configuration that may supply a
 * refresh token or credentials. The refresh token is shared through a text file under the daemon
 * configuration folder, which is read when a client is created and rewritten when the token
 * changes. CreateFromParams and BootstrapTerminal read settings from the business context's user
 * parameters and write back any login or password the service returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using RepGestionBase;
using TemplateObjet.ParamsControl;

namespace solsaVex.ExternalApi
{
    /// <summary>
    /// Client de l'API Avomark (https://doc-api360.avomark.fr).
    /// Gère l'authentification OAuth 2 (token Bearer JWT) et les appels REST sur les endpoints
    /// v1 (clients, cartes de fidélité, achats, avoirs, boutiques).
    /// </summary>
    public class AvomarkApi
    {
        /// <summary>
        /// Base URL that always ends in "/api/". Every endpoint path is appended to it directly,
        /// which is why none of the paths below starts with a slash.
        /// </summary>
        private readonly string _host;
        /// <summary>
        /// Terminal identifier. It is sent as a field of the password login form and forms the id
        /// segment of the bootstrap URL. It never changes after construction, unlike the
        /// credentials below.
        /// </summary>
        private readonly string _terminal;

        /// <summary>
        /// Username and password are not readonly because BootstrapIfNeeded can replace them with
        /// the credentials returned by the terminal configuration.
        /// </summary>
        private string _username;
        private string _password;

        /// <summary>Paramètre : utilisation de l'API Avomark (vrai/faux).</summary>
        public const string ParamUse = "ParamsAvomarkUse";

        /// <summary>Paramètre : adresse du serveur Avomark (https://api360.avomark.fr par défaut).</summary>
        public const string ParamAdresseServeur = "ParamsAvomarkAdresseServeur";

        /// <summary>Paramètre : nom d'utilisateur API (email) pour obtenir le token.</summary>
        public const string ParamLogin = "ParamsAvomarkLogin";

        /// <summary>Paramètre : mot de passe d'authentification à l'API Avomark.</summary>
        public const string ParamPW = "ParamsAvomarkPW";

        /// <summary>Paramètre : identifiant du terminal de caisse auprès d'Avomark.</summary>
        public const string ParamTerminal = "ParamsAvomarkTerminal";

        /// <summary>
        /// Chemin du fichier persistant le refresh token
        /// (RepDaemon._ConfPath + "avomark" + Path.DirectorySeparatorChar + "avomark_refresh_token.txt").
        /// </summary>
        public static string RefreshTokenFilePath = RepDaemon.RepDaemon._ConfPath + "avomark" + Path.DirectorySeparatorChar + "avomark_refresh_token.txt";

        /// <summary>Token d'accès (Bearer) utilisé pour les appels authentifiés.</summary>
        public string AccessToken { get; set; }

        /// <summary>Refresh token permettant d'obtenir de nouveaux tokens.</summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Normalizes the host so that endpoint paths can simply be appended. A null or empty host
        /// falls back to the built-in default server. Surrounding whitespace is removed, then
        /// trailing slashes, then trailing backslashes, and "/api/" is added. For example, "srv//"
        /// becomes "srv" and then "srv/api/".
        /// </summary>
        public AvomarkApi(string host, string username, string password, string terminal)
        {
            // Only null or empty selects the default server. Any other value is kept as given
            // apart from the trimming below.
            string baseHost = string.IsNullOrEmpty(host) ? "https://api360.avomark.fr" : host;
            // Trailing separators are stripped before "/api/" is appended, so a configured host
            // with or without a final slash yields the same single-slash base.
            _host = baseHost.Trim().TrimEnd('/').TrimEnd('\\') + "/api/";
            _username = username;
            _password = password;
            _terminal = terminal;
        }

        /// <summary>
        /// Lecture du refresh token persisté dans le fichier RefreshTokenFilePath.
        /// </summary>
        public static string LoadRefreshTokenFromFile()
        {
            // IO and permission errors are swallowed, so a missing, locked or unreadable file
            // behaves exactly like having no saved token. Other exception types still reach the
            // caller.
            try
            {
                if (File.Exists(RefreshTokenFilePath))
                {
                    // Trim removes surrounding whitespace such as a trailing newline. A file that
                    // contains only whitespace therefore counts as empty and yields null.
                    string token = File.ReadAllText(RefreshTokenFilePath).Trim();
                    if (token.Length > 0)
                        return token;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Null means no usable token: the file is absent, blank or unreadable. Authenticate
            // treats this the same as never having had a token.
            return null;
        }

        /// <summary>
        /// Sauvegarde du refresh token dans le fichier RefreshTokenFilePath.
        /// </summary>
        public static void SaveRefreshTokenToFile(string token)
        {
            // Null or empty tokens are ignored, so a token already on disk is never overwritten
            // with nothing.
            if (string.IsNullOrEmpty(token))
                return;

            // Creates the configuration subfolder on the first save. Without it, WriteAllText
            // would throw DirectoryNotFoundException.
            string directory = Path.GetDirectoryName(RefreshTokenFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Replaces the whole file content with the new token. Unlike the load path, IO errors
            // here are not caught and propagate to the caller.
            File.WriteAllText(RefreshTokenFilePath, token);
        }

        /// <summary>
        /// Indique si l'API Avomark est utilisée dans cette installation.
        /// </summary>
        public static bool IsEnabled(ContexteMetier ContexteMetier)
        {
            // Reads the on/off switch stored under ParamUse in the business context's user
            // parameters.
            return ContexteMetier.UserParams.GetBool(ParamUse);
        }

        /// <summary>
        /// Construit un client Avomark à partir des paramètres métier (UserParams).
        /// </summary>
        public static AvomarkApi CreateFromParams(ContexteMetier ContexteMetier, bool authenticate = true)
        {
            // Server, login, password and terminal are read from the user parameters at call time,
            // so values saved there take effect for the next client built.
            AvomarkApi api = new AvomarkApi(
                ContexteMetier.UserParams.GetString(ParamAdresseServeur),
                ContexteMetier.UserParams.GetString(ParamLogin),
                ContexteMetier.UserParams.GetString(ParamPW),
                ContexteMetier.UserParams.GetString(ParamTerminal));

            // Preloads the persisted refresh token. Authenticate then prefers the refresh exchange
            // over a password login whenever a token was saved earlier, even by another instance.
            api.RefreshToken = LoadRefreshTokenFromFile();

            // With authenticate false, the client is returned without any network traffic.
            // BootstrapTerminal relies on this because the bootstrap call needs no token.
            if (authenticate)
            {
                // Authenticate may bootstrap first and set LastBootstrap, then obtains tokens.
                // SaveRefreshToken runs afterwards so that a refresh token returned by the token
                // endpoint replaces the one on disk.
                api.Authenticate();
                api.SaveRefreshToken();

                // LastBootstrap is non-null only when Authenticate went through the bootstrap
                // request on this instance. Its login and password are then copied into the user
                // parameters so later runs can log in with a password.
                TerminalInfo terminal = api.LastBootstrap;
                if (terminal != null)
                {
                    // Tracks whether any parameter was written, so Sauvegarde runs at most once
                    // and only when something actually changed.
                    bool changed = false;

                    if (!string.IsNullOrEmpty(terminal.Login))
                    {
                        ContexteMetier.UserParams.SetValue(ParamLogin, terminal.Login);
                        changed = true;
                    }

                    if (!string.IsNullOrEmpty(terminal.Password))
                    {
                        ContexteMetier.UserParams.SetValue(ParamPW, terminal.Password);
                        changed = true;
                    }

                    if (changed)
                        ContexteMetier.UserParams.Sauvegarde(ContexteMetier);
                }
            }

            // When authenticate was true, the returned client carries AccessToken and can call
            // authenticated endpoints. Otherwise it only holds the refresh token loaded from file,
            // if any.
            return api;
        }

        /// <summary>
        /// Amorçage du terminal : GET v1/terminals/{id} sans authentification, avant tout token. Récupère
        /// le refresh_token (clé unique) à persister, les identifiants de la base et les paramètres du terminal.
        /// </summary>
        public static TerminalInfo BootstrapTerminal(ContexteMetier ContexteMetier)
        {
            // The terminal id is read straight from the parameters and must be non-empty, because
            // it forms the path of the bootstrap URL.
            string terminalId = ContexteMetier.UserParams.GetString(ParamTerminal);
            if (string.IsNullOrEmpty(terminalId))
                throw new InvalidOperationException("Le paramètre " + ParamTerminal + " (identifiant du terminal) doit être renseigné avant l'amorçage.");

            // Builds a client without authenticating. Only its host is needed for the
            // unauthenticated GET below.
            AvomarkApi api = CreateFromParams(ContexteMetier, false);
            // An HTTP error status surfaces as WebException from GetResponse. A null result here
            // therefore means the service answered with an empty body.
            TerminalInfo terminal = api.GetTerminalAutoConfiguration(terminalId);

            if (terminal != null)
            {
                // Persists the refresh token immediately, so later CreateFromParams calls pick it
                // up through LoadRefreshTokenFromFile and exchange it without a password.
                if (!string.IsNullOrEmpty(terminal.RefreshToken))
                    SaveRefreshTokenToFile(terminal.RefreshToken);

                // Same write-back pattern as in CreateFromParams: login and password are stored
                // only when non-empty, and parameters are saved once if either changed.
                bool changed = false;

                if (!string.IsNullOrEmpty(terminal.Login))
                {
                    ContexteMetier.UserParams.SetValue(ParamLogin, terminal.Login);
                    changed = true;
                }

                if (!string.IsNullOrEmpty(terminal.Password))
                {
                    ContexteMetier.UserParams.SetValue(ParamPW, terminal.Password);
                    changed = true;
                }

                if (changed)
                    ContexteMetier.UserParams.Sauvegarde(ContexteMetier);
            }

            // Returns the raw configuration, including its Parameters list, for the caller to
            // apply. The result is null when the body was empty.
            return terminal;
        }

        /// <summary>
        /// Writes the in-memory refresh token only when it is non-empty and differs from the file
        /// content. This avoids rewriting the file after every authentication that returns the same
        /// token.
        /// </summary>
        public void SaveRefreshToken()
        {
            if (string.IsNullOrEmpty(RefreshToken))
                return;

            // LoadRefreshTokenFromFile trims the file content, so a file with a trailing newline
            // still matches an identical token and is left untouched.
            if (LoadRefreshTokenFromFile() == RefreshToken)
                return;

            SaveRefreshTokenToFile(RefreshToken);
        }

        /// <summary>
        /// Dernier résultat d'amorçage (renseigné par BootstrapIfNeeded au premier appel si le terminal
        /// est renseigné et aucun token n'est disponible). Permet d'exposer aux consommateurs que
        /// l'authentification s'est faite via l'API terminale, pour persister login/password dans leur base.
        /// </summary>
        public TerminalInfo LastBootstrap { get; private set; }

        /// <summary>
        /// Authentifie le client : tente de récupérer le terminal (amorçage) au premier appel si le
        /// terminal est renseigné et aucun token n'est disponible, puis utilise token/refresh s'il y a
        /// un refresh token, sinon token/ avec le mot de passe.
        /// </summary>
        public TokenResult Authenticate()
        {
            // Bootstrap is attempted only when neither a refresh token nor a password is known.
            // BootstrapIfNeeded may then set RefreshToken or _password, and the checks below see
            // the new value.
            if (string.IsNullOrEmpty(RefreshToken) && string.IsNullOrEmpty(_password))
                BootstrapIfNeeded();

            // The refresh exchange takes precedence over the password when both are available.
            if (!string.IsNullOrEmpty(RefreshToken))
                return GetTokenByRefresh();

            if (!string.IsNullOrEmpty(_password))
                return GetToken();

            // Reached when no terminal id is set, or when the bootstrap request returned neither a
            // refresh token nor a password.
            throw new InvalidOperationException("Aucun moyen d'authentification disponible : ni mot de passe, ni refresh token, et l'amorçage du terminal n'a rien retourné (terminal non renseigné, ou non activé par le support Avomark).");
        }

        /// <summary>
        /// Premier démarrage sur un terminal de caisse : si aucun mot de passe et aucun refresh token
        /// ne sont disponibles et que le terminal est renseigné, appelle l'URL d'amorçage
        /// (GET v1/terminals/{id}, sans authentification) et utilise le refresh_token ou les identifiants
        /// métier reçus. Si le refresh_token est reçu, il est persisté (SaveRefreshTokenToFile) afin
        /// que cette auto-configuration n'ait à se faire qu'une seule fois. Retourne true si une
        /// configuration automatique a été appliquée.
        /// </summary>
        public bool BootstrapIfNeeded()
        {
            // With a password already available, a normal login can proceed, so no bootstrap
            // request is made.
            if (!string.IsNullOrEmpty(_password))
                return false;

            // Without a terminal id there is no bootstrap URL to call.
            if (string.IsNullOrEmpty(_terminal))
                return false;

            // A token already saved in the file is adopted instead of calling the service again.
            // The method reports false because no new configuration was applied, yet Authenticate
            // then finds RefreshToken set and uses it.
            string fileRefreshToken = LoadRefreshTokenFromFile();
            if (!string.IsNullOrEmpty(fileRefreshToken))
            {
                RefreshToken = fileRefreshToken;
                return false;
            }

            // Unauthenticated GET. An HTTP error propagates as WebException, and an empty body
            // returns null.
            TerminalInfo terminal = GetTerminalAutoConfiguration(_terminal);
            if (terminal == null)
                return false;

            // Recorded before the fields are inspected, so CreateFromParams can copy any returned
            // login and password even when the refresh-token branch below is taken.
            LastBootstrap = terminal;

            // The refresh token wins. It is saved to file first and then kept in memory, and
            // credentials in the same response are not applied to this instance.
            if (!string.IsNullOrEmpty(terminal.RefreshToken))
            {
                SaveRefreshTokenToFile(terminal.RefreshToken);
                RefreshToken = terminal.RefreshToken;
                return true;
            }

            // Password fallback: the login replaces the username only when it is provided, so an
            // existing username is kept when the response carries a password alone.
            if (!string.IsNullOrEmpty(terminal.Password))
            {
                if (!string.IsNullOrEmpty(terminal.Login))
                    _username = terminal.Login;
                _password = terminal.Password;
                return true;
            }

            // The response had neither a refresh token nor a password, so Authenticate will go on
            // to throw.
            return false;
        }

        /// <summary>
        /// token/ : obtention d'un access_token avec username/password/terminal.
        /// </summary>
        public TokenResult GetToken()
        {
            // The token endpoint takes no Bearer header. Credentials travel in a form-encoded body
            // instead.
            var request = CreateRequest(_host + "token", "POST", false);

            // Null fields are sent as empty values rather than omitted, because WriteFormBody
            // replaces null with an empty string.
            WriteFormBody(request, new Dictionary<string, string>
            {
                { "username", _username },
                { "password", _password },
                { "terminal", _terminal }
            });

            // StoreTokens copies only the non-empty access and refresh tokens from the response
            // into the instance.
            TokenResult result = GetJson<TokenResult>(request);
            StoreTokens(result);
            return result;
        }

        /// <summary>
        /// token/refresh : obtention de nouveaux tokens à partir du refresh_token.
        /// Utilise le refreshToken fourni, sinon la propriété RefreshToken.
        /// </summary>
        public TokenResult GetTokenByRefresh(string refreshToken = null)
        {
            var request = CreateRequest(_host + "token/refresh", "POST", false);

            // An explicit argument overrides the property. If both are null, the refresh_token
            // field is sent empty.
            WriteFormBody(request, new Dictionary<string, string>
            {
                { "refresh_token", refreshToken ?? RefreshToken }
            });

            // A rotated refresh token in the response replaces RefreshToken in memory only.
            // Persisting it is left to SaveRefreshToken.
            TokenResult result = GetJson<TokenResult>(request);
            StoreTokens(result);
            return result;
        }

        /// <summary>
        /// Merges a token response into the instance. A null response or missing fields leave the
        /// previous tokens in place, so a refresh response without a new refresh_token keeps the
        /// old one.
        /// </summary>
        private void StoreTokens(TokenResult result)
        {
            if (result == null)
                return;

            if (!string.IsNullOrEmpty(result.AccessToken))
                AccessToken = result.AccessToken;

            if (!string.IsNullOrEmpty(result.RefreshToken))
                RefreshToken = result.RefreshToken;
        }

        /// <summary>
        /// v1/terminals/{id} (URL d'amorçage, sans authentification) : auto-configuration d'un terminal
        /// de caisse avant tout appel API. Destiné au premier démarrage de l'application sur un nouveau
        /// terminal. Ne requiert pas de token.
        /// </summary>
        public TerminalInfo GetTerminalAutoConfiguration(string termId)
        {
            // The id is URL-encoded as a path segment with HttpUtility.UrlEncode, which turns a
            // space into '+'. No Bearer header is added, since auth is false.
            var request = CreateRequest(_host + "v1/terminals/" + HttpUtility.UrlEncode(termId), "GET", false);
            return GetJson<TerminalInfo>(request);
        }

        /// <summary>
        /// v1/terminals : récupère les informations du terminal de caisse et de sa boutique.
        /// </summary>
        public TerminalInfo GetTerminalInformations()
        {
            // Returns the same TerminalInfo shape as the bootstrap call, but with no id in the
            // path and with a Bearer token required.
            var request = CreateRequest(_host + "v1/terminals", "GET", true);
            return GetJson<TerminalInfo>(request);
        }

        /// <summary>
        /// v1/shops : informations et configuration des boutiques. Un token (GetToken préalable) doit
        /// déjà être disponible.
        /// </summary>
        public Shop[] GetShops()
        {
            // The body is read as text first because the shop data may arrive either as a JSON
            // array or as a single object.
            var request = CreateRequest(_host + "v1/shops", "GET", true);
            string json = GetResponseString(request);

            // An empty or whitespace body yields an empty array, never null.
            if (string.IsNullOrWhiteSpace(json))
                return new Shop[0];

            // Leading whitespace is skipped before checking the first character. A single object
            // is wrapped in a one-element array, so callers always receive an array.
            if (json.TrimStart().StartsWith("["))
                return Deserialize<Shop[]>(json);

            return new Shop[] { Deserialize<Shop>(json) };
        }

        /// <summary>
        /// v1/customers/{customerId} : fiche complète d'un client (GetCustomer). Nécessite un token.
        /// </summary>
        public Customer GetCustomerById(string customerId)
        {
            // Deserialize returns null instead of throwing when the response body is empty, so
            // callers must handle a null customer.
            var request = CreateRequest(_host + "v1/customers/" + HttpUtility.UrlEncode(customerId), "GET", true);
            return GetJson<Customer>(request);
        }

        /// <summary>
        /// v1/customers/code/{code} : identifiants du client (ID, shortCode) et numéro de sa carte à partir
        /// du code à barres. Nécessite un token.
        /// </summary>
        public CustomerCode GetCustomerByCode(string code)
        {
            // The barcode is URL-encoded as a path segment. The response maps to CustomerCode, not
            // to the full Customer.
            var request = CreateRequest(_host + "v1/customers/code/" + HttpUtility.UrlEncode(code), "GET", true);
            return GetJson<CustomerCode>(request);
        }

        /// <summary>
        /// v1/customers/search : recherche un client et ses cartes à partir du nom, numéro de téléphone ou
        /// email. Seuls les paramètres non nuls sont envoyés en query string. Nécessite un token.
        /// </summary>
        public CustomerSearchResult[] SearchCustomers(string nameBeginBy = null, string email = null,
            string phone = null, string city = null, string page = null)
        {
            // BuildQuery skips parameters left null, while an empty string is still sent as
            // "name=". For example, with only nameBeginBy set to "de la", the query becomes
            // "?nameBeginBy=de+la".
            string query = BuildQuery(new Dictionary<string, string>
            {
                { "nameBeginBy", nameBeginBy },
                { "email", email },
                { "phone", phone },
                { "city", city },
                { "page", page }
            });

            // Query string is appended directly after the path, so with every filter null the
            // request goes to the bare search endpoint.
            var request = CreateRequest(_host + "v1/customers/search" + query, "GET", true);
            return GetJson<CustomerSearchResult[]>(request);
        }

        /// <summary>
        /// v1/customers : crée un client (avec le typeCard s'il est fourni). Nécessite un token.
        /// </summary>
        public Customer CreateCustomer(Customer customer, int? typeCard = null)
        {
            // typeCard is an integer and needs no encoding. For a value of 3, the URL ends with
            // "v1/customers?typeCard=3". Without a value, no query is added.
            string query = typeCard.HasValue ? "?typeCard=" + typeCard.Value : "";

            var request = CreateRequest(_host + "v1/customers" + query, "POST", true);
            // Members left null are omitted from the JSON because every DataMember on Customer has
            // EmitDefaultValue false. A new customer without an id therefore sends no id field.
            WriteJsonBody(request, customer);
            // The created customer is read back from the response, including server-assigned
            // fields such as the id.
            return GetJson<Customer>(request);
        }

        /// <summary>
        /// v1/customers/{customerId} (PATCH) : mise à jour d'un client via patches JSON RFC 6902
        /// (ex : operations[i].op=replace, path=/mobile, value=0654321321). Nécessite un token.
        /// </summary>
        public void UpdateCustomer(string customerId, List<PatchOperation> operations)
        {
            // The PATCH body is a JSON array of operation objects, serialized from the list by
            // DataContractJsonSerializer.
            var request = CreateRequest(_host + "v1/customers/" + HttpUtility.UrlEncode(customerId), "PATCH", true);
            WriteJsonBody(request, operations);
            // No result is returned. Any response body is drained and discarded.
            ExecuteNoContent(request);
        }

        /// <summary>
        /// v1/customers/{customerId}/cards (POST) : ajoute une carte virtuelle de fidélité au client.
        /// Retourne la carte créée (AddVirtualCard). Nécessite un token.
        /// </summary>
        public Card AddVirtualCard(string customerId)
        {
            // The customer id is encoded as a path segment in the middle of the URL.
            var request = CreateRequest(_host + "v1/customers/" + HttpUtility.UrlEncode(customerId) + "/cards", "POST", true);
            // This POST has no body. ContentLength is set to 0 because no request stream is
            // written before GetResponse.
            request.ContentLength = 0;
            return GetJson<Card>(request);
        }

        /// <summary>
        /// v1/cards/{numberCard} (GET) : retourne les informations relatives à la carte (Card).
        /// Nécessite un token.
        /// </summary>
        public Card GetCardByNumber(string numberCard)
        {
            // The card number is URL-encoded as the last path segment.
            var request = CreateRequest(_host + "v1/cards/" + HttpUtility.UrlEncode(numberCard), "GET", true);
            return GetJson<Card>(request);
        }

        /// <summary>
        /// v1/cards (GET) : numéros de cartes. Nécessite un token.
        /// </summary>
        public string[] GetCards()
        {
            var request = CreateRequest(_host + "v1/cards", "GET", true);
            // Maps a bare JSON array of card number strings. An empty body gives null, not an
            // empty array.
            return GetJson<string[]>(request);
        }

        /// <summary>
        /// v1/cards/{numberCard}/virtualpass (POST) : envoi de la carte virtuelle. Le paramètre phone
        /// n'est envoyé que s'il n'est pas nul. Nécessite un token.
        /// </summary>
        public void SendVirtualCard(string numberCard, string phone)
        {
            // With phone null the query string is empty, so the URL ends at "/virtualpass".
            string query = BuildQuery(new Dictionary<string, string>
            {
                { "phone", phone }
            });

            var request = CreateRequest(_host + "v1/cards/" + HttpUtility.UrlEncode(numberCard) + "/virtualpass" + query, "POST", true);
            // No body is written for this POST, hence the explicit zero length.
            request.ContentLength = 0;
            ExecuteNoContent(request);
        }

        /// <summary>
        /// v1/cards/{numberCard}/sales (POST) : création d'une vente (achats et avoirs utilisés). Nécessite
        /// un token.
        /// </summary>
        public Sale CreateSale(string numberCard, Sale sale)
        {
            // The sale is posted with its null members omitted. The sale returned by the server is
            // deserialized as the result.
            var request = CreateRequest(_host + "v1/cards/" + HttpUtility.UrlEncode(numberCard) + "/sales", "POST", true);
            WriteJsonBody(request, sale);
            return GetJson<Sale>(request);
        }

        /// <summary>
        /// v1/cards/{numberCard}/sales/{saleId} (GET) : récupération d'une vente (Sale). Nécessite un token.
        /// </summary>
        public Sale GetSale(string numberCard, string saleId)
        {
            // Card number and sale id are each encoded separately as path segments.
            var request = CreateRequest(_host + "v1/cards/" + HttpUtility.UrlEncode(numberCard) + "/sales/" + HttpUtility.UrlEncode(saleId), "GET", true);
            return GetJson<Sale>(request);
        }

        /// <summary>
        /// v1/cards/{numberCard}/sales/{saleId} (DELETE) : suppression d'une vente. Nécessite un token.
        /// </summary>
        public void DeleteSale(string numberCard, string saleId)
        {
            // DELETE with no body. The response content, if any, is discarded by ExecuteNoContent.
            var request = CreateRequest(_host + "v1/cards/" + HttpUtility.UrlEncode(numberCard) + "/sales/" + HttpUtility.UrlEncode(saleId), "DELETE", true);
            ExecuteNoContent(request);
        }

        /// <summary>
        /// v1/vouchers/canBeTickoff (GET) : avoirs qui peuvent être débités pour une carte ou un client
        /// donné. Nécessite un token.
        /// </summary>
        public Voucher[] GetVouchersCanBeTickoff(string numberCard = null, string customerId = null)
        {
            // Both filters are optional. With both null the bare endpoint is called, and with both
            // set the query reads "?numberCard=…&customerId=…" in that order.
            string query = BuildQuery(new Dictionary<string, string>
            {
                { "numberCard", numberCard },
                { "customerId", customerId }
            });

            // The result is an array of vouchers, or null when the body is empty.
            var request = CreateRequest(_host + "v1/vouchers/canBeTickoff" + query, "GET", true);
            return GetJson<Voucher[]>(request);
        }

        /// <summary>
        /// v1/vouchers/{numberVoucher} (GET) : détails d'un avoir à partir de son numéro.
        /// Nécessite un token.
        /// </summary>
        public Voucher GetVoucherByNumber(string voucherNumber)
        {
            // The voucher number is URL-encoded as a path segment.
            var request = CreateRequest(_host + "v1/vouchers/" + HttpUtility.UrlEncode(voucherNumber), "GET", true);
            return GetJson<Voucher>(request);
        }

        /// <summary>
        /// v1/vouchers (GET) : liste les avoirs associés à un client ou à un numéro de carte.
        /// Nécessite un token.
        /// </summary>
        public Voucher[] GetVouchers(string numberCard = null, string customerId = null)
        {
            // Same optional-filter rules as GetVouchersCanBeTickoff, on the general voucher list
            // endpoint.
            string query = BuildQuery(new Dictionary<string, string>
            {
                { "numberCard", numberCard },
                { "customerId", customerId }
            });

            var request = CreateRequest(_host + "v1/vouchers" + query, "GET", true);
            return GetJson<Voucher[]>(request);
        }

        /// <summary>
        /// v1/tools/ping : vérification présence du webservice (ne requiert pas de token).
        /// </summary>
        public string Ping()
        {
            // Returns the raw body text without JSON parsing. An HTTP error status surfaces as
            // WebException from GetResponse.
            var request = CreateRequest(_host + "v1/tools/ping", "GET", false);
            return GetResponseString(request);
        }

        /// <summary>
        /// Central factory for every call: it sets the method and the JSON Accept header and, when
        /// auth is true, the Bearer header from AccessToken. It does not obtain or renew tokens, so
        /// Authenticate or GetToken must have run beforehand.
        /// </summary>
        private HttpWebRequest CreateRequest(string url, string method, bool auth)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";

            if (auth)
            {
                // Fails before any network I/O when no access token is stored.
                if (string.IsNullOrEmpty(AccessToken))
                    throw new InvalidOperationException("Aucun token disponible. Appelez GetToken() (ou renseignez AccessToken) avant cet appel.");

                // The header is built from whatever AccessToken holds at this moment, so a token
                // updated later does not affect requests already created.
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
            }

            return request;
        }

        /// <summary>
        /// Serializes the body and writes it before the response is requested. ContentLength is the
        /// UTF-8 byte count, not the string length: "é" is one character but two bytes.
        /// </summary>
        private static void WriteJsonBody<T>(HttpWebRequest request, T body)
        {
            request.ContentType = "application/json; charset=utf-8";

            string json = Serialize(body);
            byte[] data = Encoding.UTF8.GetBytes(json);
            request.ContentLength = data.Length;

            // Disposing the stream completes the body. This must happen before GetJson or
            // ExecuteNoContent call GetResponse on the same request.
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Builds key=value pairs joined by '&amp;', URL-encoding both keys and values and sending
        /// null values as empty strings. For example, username "a b" and password "x&amp;y" give a
        /// body starting "username=a+b&amp;password=x%26y".
        /// </summary>
        private static void WriteFormBody(HttpWebRequest request, IDictionary<string, string> fields)
        {
            request.ContentType = "application/x-www-form-urlencoded";

            var body = new StringBuilder();
            foreach (var field in fields)
            {
                // Adds a separator only between pairs, so the body never starts or ends with '&'.
                if (body.Length > 0)
                    body.Append('&');
                body.Append(HttpUtility.UrlEncode(field.Key));
                body.Append('=');
                body.Append(HttpUtility.UrlEncode(field.Value ?? ""));
            }

            // After URL-encoding, the body is plain ASCII, so its byte count equals its character
            // count.
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            request.ContentLength = data.Length;

            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends the request, reads the whole body and deserializes it. An empty body returns
        /// default(T), which is null for every type used here.
        /// </summary>
        private static T GetJson<T>(HttpWebRequest request)
        {
            return Deserialize<T>(GetResponseString(request));
        }

        private static string GetResponseString(HttpWebRequest request)
        {
            // GetResponse throws WebException for error statuses, so only successful responses
            // reach the reader. Both the response and the reader are disposed after reading.
            using (var response = request.GetResponse() as HttpWebResponse)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Reads and discards any body so the response is fully consumed before it is disposed. The
        /// content itself is never inspected.
        /// </summary>
        private static void ExecuteNoContent(HttpWebRequest request)
        {
            using (var response = request.GetResponse() as HttpWebResponse)
            using (Stream stream = response.GetResponseStream())
            {
                // Vide le flux de réponse (204 No Content)
                var buffer = new byte[1024];
                // The loop ends when Read returns 0, that is, at the end of the stream.
                while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            }
        }

        /// <summary>
        /// DataContractJsonSerializer applies the DataMember names and EmitDefaultValue flags of
        /// the classes below. The UTF-8 bytes it writes are decoded back into a string.
        /// </summary>
        private static string Serialize<T>(T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Parses a JSON string into T through a UTF-8 memory stream. Every response in this class
        /// passes through here.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            // Empty or whitespace-only JSON maps to default(T) instead of a serializer exception.
            // This is how GetJson callers receive null for an empty body.
            if (string.IsNullOrWhiteSpace(json))
                return default(T);

            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)serializer.ReadObject(ms);
        }

        /// <summary>
        /// Returns "" when every value is null, otherwise a string that starts with '?'. For
        /// example, phone "1 2" alone gives "?phone=1+2".
        /// </summary>
        private static string BuildQuery(IDictionary<string, string> parameters)
        {
            var sb = new StringBuilder();

            foreach (var p in parameters)
            {
                // Only null is skipped. An empty string still produces "key=".
                if (p.Value == null)
                    continue;

                // The separator depends on whether anything has been appended yet, so a skipped
                // first parameter leaves no stray '&'. For example, nameBeginBy null with email
                // "a" gives "?email=a".
                sb.Append(sb.Length == 0 ? '?' : '&');
                sb.Append(HttpUtility.UrlEncode(p.Key));
                sb.Append('=');
                sb.Append(HttpUtility.UrlEncode(p.Value));
            }

            return sb.ToString();
        }

        #region DTO

        [DataContract]
        public class TokenResult
        {
            /// <summary>
            /// Maps the token endpoint's snake_case JSON. StoreTokens uses only this field and
            /// RefreshToken.
            /// </summary>
            [DataMember(Name = "access_token", EmitDefaultValue = false)]
            public string AccessToken;

            /// <summary>
            /// Nullable, so a missing expires_in stays null instead of becoming 0.
            /// </summary>
            [DataMember(Name = "expires_in", EmitDefaultValue = false)]
            public int? ExpiresIn;

            [DataMember(Name = "token_type", EmitDefaultValue = false)]
            public string TokenType;

            [DataMember(Name = "refresh_token", EmitDefaultValue = false)]
            public string RefreshToken;
        }

        [DataContract]
        public class TerminalInfo
        {
            /// <summary>
            /// Shared by the unauthenticated bootstrap call and GetTerminalInformations. Nullable
            /// ids stay null when the service omits them.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "shopId", EmitDefaultValue = false)]
            public long? ShopId;

            [DataMember(Name = "softwareVersion", EmitDefaultValue = false)]
            public string SoftwareVersion;

            [DataMember(Name = "ipTelecollection", EmitDefaultValue = false)]
            public string IpTelecollection;

            /// <summary>
            /// Login and Password feed BootstrapIfNeeded and are copied into the user parameters by
            /// CreateFromParams and BootstrapTerminal, each only when non-empty.
            /// </summary>
            [DataMember(Name = "login", EmitDefaultValue = false)]
            public string Login;

            [DataMember(Name = "password", EmitDefaultValue = false)]
            public string Password;

            [DataMember(Name = "timeout", EmitDefaultValue = false)]
            public int? Timeout;

            /// <summary>
            /// Name/value settings returned with the terminal. This class passes them to callers
            /// without applying them.
            /// </summary>
            [DataMember(Name = "parameters", EmitDefaultValue = false)]
            public List<TerminalParameter> Parameters;

            /// <summary>
            /// A non-empty refresh_token takes precedence over Login and Password in
            /// BootstrapIfNeeded and is persisted to the refresh-token file.
            /// </summary>
            [DataMember(Name = "refresh_token", EmitDefaultValue = false)]
            public string RefreshToken;
        }

        [DataContract]
        public class TerminalParameter
        {
            /// <summary>
            /// Setting name and value are both plain strings. No typing or conversion is applied
            /// here.
            /// </summary>
            [DataMember(Name = "name", EmitDefaultValue = false)]
            public string Name;

            [DataMember(Name = "value", EmitDefaultValue = false)]
            public string Value;
        }

        [DataContract]
        public class Address
        {
            /// <summary>
            /// Nested under Customer.address. Null lines are omitted when a customer is posted,
            /// since EmitDefaultValue is false.
            /// </summary>
            [DataMember(Name = "address1", EmitDefaultValue = false)]
            public string Address1;

            [DataMember(Name = "address2", EmitDefaultValue = false)]
            public string Address2;

            [DataMember(Name = "address3", EmitDefaultValue = false)]
            public string Address3;

            [DataMember(Name = "address4", EmitDefaultValue = false)]
            public string Address4;

            [DataMember(Name = "zipCode", EmitDefaultValue = false)]
            public string ZipCode;

            [DataMember(Name = "city", EmitDefaultValue = false)]
            public string City;

            [DataMember(Name = "country", EmitDefaultValue = false)]
            public string Country;
        }

        [DataContract]
        public class Currency
        {
            /// <summary>
            /// Referenced by both Voucher and Shop. Id is nullable so an absent id stays null.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public int? Id;

            [DataMember(Name = "symbol", EmitDefaultValue = false)]
            public string Symbol;

            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;

            [DataMember(Name = "longLabel", EmitDefaultValue = false)]
            public string LongLabel;
        }

        [DataContract]
        public class Customer
        {
            /// <summary>
            /// Customer is both the POST body of CreateCustomer and the response of GetCustomerById
            /// and CreateCustomer. Leaving Id null keeps it out of the POST body.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "civility", EmitDefaultValue = false)]
            public string Civility;

            [DataMember(Name = "lastname", EmitDefaultValue = false)]
            public string Lastname;

            [DataMember(Name = "firstname", EmitDefaultValue = false)]
            public string Firstname;

            [DataMember(Name = "phone", EmitDefaultValue = false)]
            public string Phone;

            [DataMember(Name = "mobile", EmitDefaultValue = false)]
            public string Mobile;

            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code;

            [DataMember(Name = "email", EmitDefaultValue = false)]
            public string Email;

            /// <summary>
            /// Consent flags are nullable booleans: null means the value is not sent, whereas false
            /// is a real value. With EmitDefaultValue false, null is omitted but false is still
            /// written, because the default of bool? is null.
            /// </summary>
            [DataMember(Name = "smsAuthorized", EmitDefaultValue = false)]
            public bool? SmsAuthorized;

            [DataMember(Name = "emailAuthorized", EmitDefaultValue = false)]
            public bool? EmailAuthorized;

            /// <summary>
            /// Nested Address object, omitted entirely from the JSON when null.
            /// </summary>
            [DataMember(Name = "address", EmitDefaultValue = false)]
            public Address Address;

            /// <summary>
            /// Dates are kept as raw strings, so no date parsing or time-zone conversion happens
            /// during serialization.
            /// </summary>
            [DataMember(Name = "postalMailAuthorizationDate", EmitDefaultValue = false)]
            public string PostalMailAuthorizationDate;

            [DataMember(Name = "postalMailInvalidDate", EmitDefaultValue = false)]
            public string PostalMailInvalidDate;

            [DataMember(Name = "checkEmail", EmitDefaultValue = false)]
            public string CheckEmail;

            [DataMember(Name = "checkEmailDate", EmitDefaultValue = false)]
            public string CheckEmailDate;

            /// <summary>
            /// Birthday day, month and year are separate strings and are not validated here.
            /// </summary>
            [DataMember(Name = "dayBirthday", EmitDefaultValue = false)]
            public string DayBirthday;

            [DataMember(Name = "monthBirthday", EmitDefaultValue = false)]
            public string MonthBirthday;

            [DataMember(Name = "yearBirthday", EmitDefaultValue = false)]
            public string YearBirthday;

            [DataMember(Name = "pushAuthorized", EmitDefaultValue = false)]
            public bool? PushAuthorized;

            [DataMember(Name = "source", EmitDefaultValue = false)]
            public string Source;

            [DataMember(Name = "noFidelity", EmitDefaultValue = false)]
            public bool? NoFidelity;

            [DataMember(Name = "isActive", EmitDefaultValue = false)]
            public bool? IsActive;

            [DataMember(Name = "imageUri", EmitDefaultValue = false)]
            public string ImageUri;

            /// <summary>
            /// Integer code, passed through as received.
            /// </summary>
            [DataMember(Name = "rgpd", EmitDefaultValue = false)]
            public int? Rgpd;

            [DataMember(Name = "rgpdDate", EmitDefaultValue = false)]
            public string RgpdDate;

            [DataMember(Name = "rgpdSignature", EmitDefaultValue = false)]
            public string RgpdSignature;

            [DataMember(Name = "createdDate", EmitDefaultValue = false)]
            public string CreatedDate;

            [DataMember(Name = "updatedDate", EmitDefaultValue = false)]
            public string UpdatedDate;
        }

        [DataContract]
        public class CustomerCode
        {
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            /// <summary>
            /// The JSON name is snake_case here, unlike the camelCase members elsewhere, so the
            /// DataMember name must stay exactly as written for the field to bind.
            /// </summary>
            [DataMember(Name = "short_code", EmitDefaultValue = false)]
            public string ShortCode;

            /// <summary>
            /// Card numbers as plain strings. Each one can be passed to GetCardByNumber for full
            /// details.
            /// </summary>
            [DataMember(Name = "cards", EmitDefaultValue = false)]
            public string[] Cards;
        }

        [DataContract]
        public class CustomerSearchResult
        {
            /// <summary>
            /// Flattened search row: zip code and city sit at the top level rather than in an
            /// Address, cards are number strings, and the balance is a decimal.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "civility", EmitDefaultValue = false)]
            public string Civility;

            [DataMember(Name = "lastname", EmitDefaultValue = false)]
            public string Lastname;

            [DataMember(Name = "firstname", EmitDefaultValue = false)]
            public string Firstname;

            [DataMember(Name = "mobile", EmitDefaultValue = false)]
            public string Mobile;

            [DataMember(Name = "phone", EmitDefaultValue = false)]
            public string Phone;

            [DataMember(Name = "email", EmitDefaultValue = false)]
            public string Email;

            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code;

            [DataMember(Name = "fidelityAvomark", EmitDefaultValue = false)]
            public bool? FidelityAvomark;

            [DataMember(Name = "zipcode", EmitDefaultValue = false)]
            public string Zipcode;

            [DataMember(Name = "city", EmitDefaultValue = false)]
            public string City;

            [DataMember(Name = "cards", EmitDefaultValue = false)]
            public string[] Cards;

            [DataMember(Name = "balance", EmitDefaultValue = false)]
            public decimal? Balance;

            [DataMember(Name = "rgpd", EmitDefaultValue = false)]
            public int? Rgpd;
        }

        [DataContract]
        public class PatchOperation
        {
            /// <summary>
            /// Unlike the other classes, op and path are IsRequired, so reading JSON without them
            /// throws SerializationException.
            /// </summary>
            [DataMember(Name = "op", IsRequired = true)]
            public string Op;

            [DataMember(Name = "path", IsRequired = true)]
            public string Path;

            /// <summary>
            /// EmitDefaultValue is true, so a null Value is still written as "value":null instead
            /// of being dropped.
            /// </summary>
            [DataMember(Name = "value", EmitDefaultValue = true)]
            public string Value;

            /// <summary>
            /// Parameterless constructor for callers that set the fields one by one.
            /// DataContractJsonSerializer does not call constructors when reading.
            /// </summary>
            public PatchOperation() { }

            public PatchOperation(string op, string path, string value)
            {
                Op = op;
                Path = path;
                Value = value;
            }
        }

        [DataContract]
        public class ShopRef
        {
            /// <summary>
            /// Minimal shop reference embedded in Card.shop, Sale.shop and Voucher.sender.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;
        }

        [DataContract]
        public class PrimaryLoyaltyBalance
        {
            /// <summary>
            /// Nested in CardBalance. Value and Step are decimals, while Type and MoneyCurrency are
            /// kept as raw strings.
            /// </summary>
            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;

            [DataMember(Name = "type", EmitDefaultValue = false)]
            public string Type;

            [DataMember(Name = "value", EmitDefaultValue = false)]
            public decimal? Value;

            [DataMember(Name = "moneyCurrency", EmitDefaultValue = false)]
            public string MoneyCurrency;

            [DataMember(Name = "step", EmitDefaultValue = false)]
            public decimal? Step;
        }

        [DataContract]
        public class CardBalance
        {
            /// <summary>
            /// Each balance entry carries its own ShopId, along with plain and Cumulative variants
            /// of discount, purchases and purchase amount.
            /// </summary>
            [DataMember(Name = "shopId", EmitDefaultValue = false)]
            public long? ShopId;

            [DataMember(Name = "available", EmitDefaultValue = false)]
            public bool? Available;

            [DataMember(Name = "discount", EmitDefaultValue = false)]
            public decimal? Discount;

            [DataMember(Name = "purchases", EmitDefaultValue = false)]
            public decimal? Purchases;

            [DataMember(Name = "purchaseAmount", EmitDefaultValue = false)]
            public decimal? PurchaseAmount;

            [DataMember(Name = "discountCumulative", EmitDefaultValue = false)]
            public decimal? DiscountCumulative;

            [DataMember(Name = "purchasesCumulative", EmitDefaultValue = false)]
            public decimal? PurchasesCumulative;

            [DataMember(Name = "purchaseAmountCumulative", EmitDefaultValue = false)]
            public decimal? PurchaseAmountCumulative;

            /// <summary>
            /// Nested object, null when the service omits it.
            /// </summary>
            [DataMember(Name = "primaryLoyaltyBalance", EmitDefaultValue = false)]
            public PrimaryLoyaltyBalance PrimaryLoyaltyBalance;

            [DataMember(Name = "dateFirstPurchase", EmitDefaultValue = false)]
            public string DateFirstPurchase;

            [DataMember(Name = "dateLastPurchase", EmitDefaultValue = false)]
            public string DateLastPurchase;
        }

        [DataContract]
        public class CardComposition
        {
            /// <summary>
            /// The card number split into prefix, number and crc strings. No check value is
            /// computed or verified here.
            /// </summary>
            [DataMember(Name = "prefix", EmitDefaultValue = false)]
            public string Prefix;

            [DataMember(Name = "number", EmitDefaultValue = false)]
            public string Number;

            [DataMember(Name = "crc", EmitDefaultValue = false)]
            public string Crc;
        }

        [DataContract]
        public class Card
        {
            /// <summary>
            /// Returned by GetCardByNumber and AddVirtualCard. Number is the value used in the card
            /// paths of the sale and virtual-pass endpoints.
            /// </summary>
            [DataMember(Name = "number", EmitDefaultValue = false)]
            public string Number;

            [DataMember(Name = "customerId", EmitDefaultValue = false)]
            public long? CustomerId;

            /// <summary>
            /// Integer code, passed through as received.
            /// </summary>
            [DataMember(Name = "type", EmitDefaultValue = false)]
            public int? Type;

            [DataMember(Name = "programId", EmitDefaultValue = false)]
            public long? ProgramId;

            [DataMember(Name = "isActive", EmitDefaultValue = false)]
            public bool? IsActive;

            /// <summary>
            /// List of per-shop balance entries, null when absent from the response.
            /// </summary>
            [DataMember(Name = "balances", EmitDefaultValue = false)]
            public List<CardBalance> Balances;

            [DataMember(Name = "composition", EmitDefaultValue = false)]
            public CardComposition Composition;

            [DataMember(Name = "shop", EmitDefaultValue = false)]
            public ShopRef Shop;
        }

        // Ventes : objets que l'on échange avec l'API (Purchase, Sale).

        [DataContract]
        public class Operation
        {
            /// <summary>
            /// Labelled operation attached to a purchase line through Purchase.operation.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public int? Id;

            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;
        }

        [DataContract]
        public class Item
        {
            /// <summary>
            /// Item and ItemType share the same id, code, label and isActive shape but map to
            /// separate JSON members of Purchase.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code;

            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;

            [DataMember(Name = "isActive", EmitDefaultValue = false)]
            public bool? IsActive;
        }

        [DataContract]
        public class ItemType
        {
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code;

            [DataMember(Name = "label", EmitDefaultValue = false)]
            public string Label;

            [DataMember(Name = "isActive", EmitDefaultValue = false)]
            public bool? IsActive;
        }

        [DataContract]
        public class Purchase
        {
            /// <summary>
            /// One line of a Sale. Amount, Quantity and PercentageDiscount are nullable decimals,
            /// so unset values are left out of the posted JSON.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "operation", EmitDefaultValue = false)]
            public Operation Operation;

            [DataMember(Name = "amount", EmitDefaultValue = false)]
            public decimal? Amount;

            [DataMember(Name = "quantity", EmitDefaultValue = false)]
            public decimal? Quantity;

            [DataMember(Name = "percentageDiscount", EmitDefaultValue = false)]
            public decimal? PercentageDiscount;

            [DataMember(Name = "isValid", EmitDefaultValue = false)]
            public bool? IsValid;

            [DataMember(Name = "date", EmitDefaultValue = false)]
            public string Date;

            /// <summary>
            /// A single voucher reference string on the line, separate from the sale-level
            /// VouchersUsed list.
            /// </summary>
            [DataMember(Name = "voucher", EmitDefaultValue = false)]
            public string Voucher;

            [DataMember(Name = "item", EmitDefaultValue = false)]
            public Item Item;

            [DataMember(Name = "itemType", EmitDefaultValue = false)]
            public ItemType ItemType;
        }

        [DataContract]
        public class Sale
        {
            /// <summary>
            /// Sent by CreateSale and returned by CreateSale and GetSale. Leaving Id null keeps it
            /// out of the POST body.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "card", EmitDefaultValue = false)]
            public string Card;

            [DataMember(Name = "receipt", EmitDefaultValue = false)]
            public string Receipt;

            [DataMember(Name = "comment", EmitDefaultValue = false)]
            public string Comment;

            [DataMember(Name = "date", EmitDefaultValue = false)]
            public string Date;

            [DataMember(Name = "sellerId", EmitDefaultValue = false)]
            public long? SellerId;

            /// <summary>
            /// Purchase lines of the sale, omitted when null.
            /// </summary>
            [DataMember(Name = "purchases", EmitDefaultValue = false)]
            public List<Purchase> Purchases;

            /// <summary>
            /// Voucher references consumed by the sale, as strings.
            /// </summary>
            [DataMember(Name = "vouchersUsed", EmitDefaultValue = false)]
            public string[] VouchersUsed;

            [DataMember(Name = "shop", EmitDefaultValue = false)]
            public ShopRef Shop;
        }

        // Avoirs : objets que l'on échange avec l'API (Voucher et objets imbriqués).

        [DataContract]
        public class VoucherEvent
        {
            /// <summary>
            /// Entry of Voucher.events. Type and Date are raw strings.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "type", EmitDefaultValue = false)]
            public string Type;

            [DataMember(Name = "date", EmitDefaultValue = false)]
            public string Date;

            [DataMember(Name = "comment", EmitDefaultValue = false)]
            public string Comment;
        }

        [DataContract]
        public class VoucherTickOffDetail
        {
            /// <summary>
            /// Entry of Voucher.detailsTickOff. DateTickOff is kept as a raw string.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "dateTickOff", EmitDefaultValue = false)]
            public string DateTickOff;
        }

        [DataContract]
        public class Voucher
        {
            /// <summary>
            /// Returned by the three voucher reads. Id, Uuid and Number are distinct identifiers,
            /// and GetVoucherByNumber looks vouchers up by Number.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "uuid", EmitDefaultValue = false)]
            public string Uuid;

            [DataMember(Name = "number", EmitDefaultValue = false)]
            public string Number;

            [DataMember(Name = "card", EmitDefaultValue = false)]
            public string Card;

            [DataMember(Name = "customerId", EmitDefaultValue = false)]
            public long? CustomerId;

            [DataMember(Name = "name", EmitDefaultValue = false)]
            public string Name;

            [DataMember(Name = "description", EmitDefaultValue = false)]
            public string Description;

            [DataMember(Name = "type", EmitDefaultValue = false)]
            public string Type;

            [DataMember(Name = "text", EmitDefaultValue = false)]
            public string Text;

            /// <summary>
            /// Amount and Percentage are both nullable, so a voucher may carry either one, and an
            /// absent value stays null.
            /// </summary>
            [DataMember(Name = "amount", EmitDefaultValue = false)]
            public decimal? Amount;

            [DataMember(Name = "currency", EmitDefaultValue = false)]
            public Currency Currency;

            [DataMember(Name = "percentage", EmitDefaultValue = false)]
            public decimal? Percentage;

            [DataMember(Name = "events", EmitDefaultValue = false)]
            public List<VoucherEvent> Events;

            [DataMember(Name = "sender", EmitDefaultValue = false)]
            public ShopRef Sender;

            [DataMember(Name = "tickoff", EmitDefaultValue = false)]
            public bool? Tickoff;

            [DataMember(Name = "canBeTickoff", EmitDefaultValue = false)]
            public bool? CanBeTickoff;

            /// <summary>
            /// Counts and flags are taken exactly as sent. No consistency between TotalTickoff,
            /// UsedTickoff and CanBeTickoff is checked here.
            /// </summary>
            [DataMember(Name = "totalTickoff", EmitDefaultValue = false)]
            public int? TotalTickoff;

            [DataMember(Name = "usedTickoff", EmitDefaultValue = false)]
            public int? UsedTickoff;

            [DataMember(Name = "detailsTickOff", EmitDefaultValue = false)]
            public List<VoucherTickOffDetail> DetailsTickOff;

            [DataMember(Name = "isSubdivided", EmitDefaultValue = false)]
            public bool? IsSubdivided;

            /// <summary>
            /// Integer status code, passed through as received.
            /// </summary>
            [DataMember(Name = "status", EmitDefaultValue = false)]
            public int? Status;

            [DataMember(Name = "closingDate", EmitDefaultValue = false)]
            public string ClosingDate;

            [DataMember(Name = "startValidityDate", EmitDefaultValue = false)]
            public string StartValidityDate;

            [DataMember(Name = "endValidityDate", EmitDefaultValue = false)]
            public string EndValidityDate;

            [DataMember(Name = "tickoffDate", EmitDefaultValue = false)]
            public string TickoffDate;

            [DataMember(Name = "amountRequired", EmitDefaultValue = false)]
            public bool? AmountRequired;
        }

        [DataContract]
        public class Shop
        {
            /// <summary>
            /// Element type of GetShops. The address fields are flat here, unlike Customer, which
            /// nests an Address object.
            /// </summary>
            [DataMember(Name = "id", EmitDefaultValue = false)]
            public long? Id;

            [DataMember(Name = "socialReason", EmitDefaultValue = false)]
            public string SocialReason;

            [DataMember(Name = "name", EmitDefaultValue = false)]
            public string Name;

            [DataMember(Name = "phone", EmitDefaultValue = false)]
            public string Phone;

            [DataMember(Name = "mobile", EmitDefaultValue = false)]
            public string Mobile;

            [DataMember(Name = "fax", EmitDefaultValue = false)]
            public string Fax;

            [DataMember(Name = "email", EmitDefaultValue = false)]
            public string Email;

            [DataMember(Name = "attestation", EmitDefaultValue = false)]
            public bool? Attestation;

            [DataMember(Name = "address1", EmitDefaultValue = false)]
            public string Address1;

            [DataMember(Name = "address2", EmitDefaultValue = false)]
            public string Address2;

            [DataMember(Name = "address3", EmitDefaultValue = false)]
            public string Address3;

            [DataMember(Name = "address4", EmitDefaultValue = false)]
            public string Address4;

            [DataMember(Name = "zipCode", EmitDefaultValue = false)]
            public string ZipCode;

            [DataMember(Name = "city", EmitDefaultValue = false)]
            public string City;

            [DataMember(Name = "country", EmitDefaultValue = false)]
            public string Country;

            [DataMember(Name = "countryCallingCode", EmitDefaultValue = false)]
            public string CountryCallingCode;

            [DataMember(Name = "isAutoRGPD", EmitDefaultValue = false)]
            public bool? IsAutoRGPD;

            [DataMember(Name = "isActive", EmitDefaultValue = false)]
            public bool? IsActive;

            /// <summary>
            /// Same Currency class as Voucher.currency, null when absent.
            /// </summary>
            [DataMember(Name = "currency", EmitDefaultValue = false)]
            public Currency Currency;
        }

        #endregion
    }
}
