/*
 * Keeps one browser session's view of the process-wide key dictionary and drives key loading,
 * password changes and certificate-request creation through UI dialogs. The constructor fills the
 * static keys dictionary, subscribes to token plug and unplug events and starts an AsyncSignJob.
 * processMessage hands each JSON message, together with this session, to a MethodProcessor.
 * Multi-step operations keep their state in a PasswordContext stored in the static weakPasswords
 * dictionary under a GUID id: one call creates it, an ask step fills in passwords and a final step
 * applies them. Passwords a key has accepted go into the per-session cache by user id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using GARDELIX;
using System.Linq;
using System.Resources;
using GARDELIX.Data;
using static GARDELIX.BrowserSession_loc;

namespace GARDELIX
{
/// <summary>
    /// Класс с методами для работы с токенами
    /// </summary>
	
	public class BrowserSession : Tokens.ITokenEvent
	{
        /// <summary>
        /// Коллекция ключей, ключ словаря - ID ключа. Используется для загруженных ключей и сертификатов.
        /// </summary>
        public static Dictionary<string, KeyInstance> keys = new Dictionary<string, KeyInstance>();
        /// <summary>
        /// Обеспечивает монопольный доступ к словарю keys
        /// </summary>
        public static object keysLock = new object();
        /// <summary>
        /// Password contexts keyed by the GUID string that NewPasswordContext returns. They carry
        /// passwords, crypto contexts and user data between the separate messages of one multi-step
        /// operation. The field is static, so an id created in one session can be looked up from
        /// any other. Entries leave through RemovePasswordContext, which also disposes them.
        /// </summary>
        internal static Dictionary<string, PasswordContext> weakPasswords = new Dictionary<string, PasswordContext>();
        /// <summary>
        /// Context saved by CreateCSRAskPassword when the user chooses to replace a trivial new-key
        /// password. ChangePasswordInit reuses it when the user has no known key.
        /// ChangePasswordFinish applies the change to its newKeyContext, then disposes it and
        /// resets the field to null.
        /// </summary>
        internal static PasswordContext nokeyContext = null;

        /// <summary>
        /// Built by OpenSession from the config and handed to the new-password dialogs.
        /// CheckPasswordPolicy calls it directly, so that path needs OpenSession to have run first.
        /// </summary>
        internal PasswordPolicy passwordPolicy;

        /// <summary>
        /// Идентификатор сессии, для диагностики.
        /// </summary>
        public string id { get; private set; }

        /// <summary>
        /// Код хоста, отправившего сообщение, для проверки.
        /// </summary>
        public string hostUri { get; set; }

        /// <summary>
        /// Загруженный в сессию ключ, cмотри <see cref="KeyInstance">KeyInstance</see>
        /// </summary>
        public KeyInstance activeKey { get; private set; }

        /// <summary>
        /// Кэш паролей в сессии кэширует пароли приходящие из плагина для повторного использования.
        /// </summary>
        public Passwords.PasswordCache cache { get; private set; }

        /// <summary>
        /// Для работы с сообщениями от браузера создается экземпляр класса обработки <see cref="SessionMethods.MethodProcessor">MethodProcessor</see>
        /// </summary>
        private SessionMethods.MethodProcessor processor;

        /// <summary>
        /// Так как сервер GARDELIX может отправлять в плагин только одно сообщение за один запрос
        /// Класс BrowserSession использует токен сессии для отождествления запросов.
        /// </summary>
        public string sessionToken { get; private set; }

        /// <summary>
        /// Показывает, открыта ли сессия
        /// </summary>
        /// <returns>true, если сессия открыта</returns>
        public bool isOpen { get; private set; }

        /// <summary>
        /// Background job started by the constructor and stopped by the finalizer.
        /// </summary>
        public AsyncSignJob asyncSignJob { get; private set; }

        /// <summary>
        /// Конструктор сессии
        /// </summary>
        public BrowserSession(string id)
        {
            // EnumerateKeys fills the shared dictionary before the session registers for token
            // events, so TokenInserted and TokenRemoved work on a list that already holds the
            // registry and certificate-store keys. Because keys is static, constructing a session
            // clears and rebuilds the list that every other session reads.
            this.id = id;
            Shared.Log(id, "started");
            cache = new Passwords.PasswordCache();
            processor = new SessionMethods.MethodProcessor();
            EnumerateKeys();
            NativeMessagingHost.getTokenManager().AddTokenEventListener(this);
            asyncSignJob = new AsyncSignJob();
            asyncSignJob.Start();
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object. It undoes the listener
        /// registration and the job start made by the constructor.
        /// </summary>
        ~BrowserSession()
        {
            Shared.Log(id, "disposed");
            NativeMessagingHost.getTokenManager().RemoveTokenEventListener(this);
            asyncSignJob.Stop();
        }

        /// <summary>
        /// Основной метод класса через него идут все обращения к интерфейсам плагина
        /// </summary>
        /// <param name="message">JSON сообщение из браузера, полученное по каналу сообщений Chrome (stdin)</param>
        /// <returns>JObject ответ, передаваемый в канал сообщений плагина (stdout и далее в браузер) </returns>
		public JObject processMessage(JObject message)
        {
            // The processor receives this session along with the message, and the JObject it
            // returns is passed back unchanged as the reply.
            return processor.processMessage(this, message);
        }

        /// <summary>
        /// Returns the password cached for the user id. When none is cached, it asks the user
        /// through a dialog that closes at Deadline, and a non-null UI error string becomes a
        /// GARDELIXException. A password typed here is not cached: callers store it only after the
        /// key's CheckPassword accepts it, and they evict a rejected one so the next call prompts
        /// again instead of returning it.
        /// </summary>
        public Passwords.MaskedBuffer GetPassword(string UserId, bool hardware, DateTime Deadline)
        {
            var password = cache.GetPassword(UserId);
            if (password == null)
            {
                // в кэше ничего нет - запрашиваем у пользователя пароль
                Passwords.MaskedBuffer userInput;
                var UI_error = Forms.UI.GetPassword(
                    LS(I.STR_LOAD_KEY),
                    LS(I.STR_ENTER_PASSWORD),
                    Deadline,
                    out userInput,
                    false,
                    hardware, null);
                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                password = userInput;
            }
            return password;
        }

        /// <summary>
        /// Makes a known key the session's active key. UKEP keys need no password. Other keys need
        /// their media present before Deadline and are checked against the cached or newly typed
        /// password until one is accepted. With newKey true, the flag is passed to CheckPassword
        /// and a missing certificate is allowed, which FinalizeKey relies on before it stores the
        /// certificate.
        /// </summary>
        public void LoadKey(string UserId, DateTime Deadline, bool newKey = false)
        {
            KeyInstance keyInstance;
            // ищем ключ в известных
            lock (keysLock)
                keys.TryGetValue(UserId, out keyInstance);
            // An unknown user id fails at once, with the id formatted into the localized message.
            if (keyInstance == null)
                throw new GARDELIXException(string.Format(LS(I.ERR_KEY_NOT_FOUND), UserId), null);
            // The UKEP provider's static ActiveCert is set to this key's certificate, replacing
            // whatever certificate was set before.
            if (keyInstance.IsUKEP)
            {
                // для УКЭП пароль не требуется и не кэшируется
                CryptoProviders.UKEP.UKEP.ActiveCert = keyInstance.Certificate;
                activeKey = keyInstance;
            }
            else if (Forms.UI.MediaPresent(keyInstance, Deadline))
            {
                // The loop ends only when the key accepts a password or GetPassword throws; a
                // wrong password typed by the user just reopens the dialog.
                while (true)
                {
                    try
                    {
                        Passwords.MaskedBuffer password = GetPassword(UserId, keyInstance.IsHardware, Deadline);
                        // If a cached password is rejected and is not evicted, GetPassword returns
                        // the same buffer on every pass and the loop never prompts.
                        if (!keyInstance.CheckPassword(password, newKey))
                        {
                            // инициализировать закрытый ключ не получилось, сбрасываем пароль в кэше и повторяем запрос
                            cache.Evict(UserId);
                        }
                        else
                        {
                            // Only a password the key has accepted reaches the cache, so later
                            // GetPassword and CheckActiveKey calls for this user skip the dialog.
                            cache.StorePassword(UserId, password);
                            break;
                        }
                    }
                    catch (GARDELIXException)
                    {
                        // По таймауту работы UI или при отказе пользователя входим сюда.
                        throw;
                    }
                }
                activeKey = keyInstance;
                Shared.Log(string.Format("загружен ключ userId {0} serial {1} slot {2}", activeKey.Container.Id, activeKey.Container.Serial, activeKey.Container.Slot));
            }
            else
            {
                throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_ATTACHED), null);
            }
            // For an ordinary load, a key without a certificate is rejected. UnloadKey evicts the
            // password cached above and destroys the key context before the error is thrown.
            if (!newKey && activeKey.Certificate == null)
            {
                UnloadKey();
                throw new GARDELIXException(LS(I.ERR_NO_CERTIFICATE), null);
            }
        }

        /// <summary>
        /// Confirms the active key is still usable. If its password is no longer cached, or its
        /// media is gone by Deadline, the key is unloaded and LoadKey runs again for the same user
        /// id, prompting for media and password. Without an active key it throws
        /// ERR_KEY_IS_NOT_LOADED.
        /// </summary>
        public void CheckActiveKey(DateTime Deadline)
        {
            if (activeKey != null)
            {
                // проверяем пароль в кэше и наличие носителя
                string UserId = activeKey.Container.UserId;
                Passwords.MaskedBuffer password = cache.GetPassword(UserId);
                if (password == null || !Forms.UI.MediaPresent(activeKey, Deadline))
                {
                    UnloadKey();
                    LoadKey(UserId, Deadline, false);
                }
            }
            else throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_LOADED), null);
        }

        /// <summary>
        /// Перечитывает реестр, составляет список известных ключей 
        /// </summary>
        /// <remarks>Ключи индентифицируются по userId. Могут существовать криптоконтейнеры без ключей для пользователя</remarks>
        public void EnumerateKeys()
        {
            // The whole rebuild happens under keysLock, so readers that take the same lock never
            // see a half-filled dictionary.
            lock (keysLock)
            {
                keys.Clear();
                foreach (var container in CryptoRegistry.CryptoContainers)
                {
                    // Each user id keeps the first container the registry lists for it; a later
                    // container with the same user id is only logged. Containers whose UserId is
                    // null are skipped.
                    if (container.UserId != null && keys.ContainsKey(container.UserId))
                    {
                        KeyInstance present = keys[container.UserId];
                        Shared.Log("В контейнере " + container.Id + " есть ключ пользователя " + container.UserId + ", он уже есть в списке ключей в контейнере " + present.Container.Id);
                    }
                    if (container.UserId != null && !keys.ContainsKey(container.UserId))
                    {
                        keys.Add(container.UserId, new KeyInstance(container));
                    }
                }
                // ключи УКЭП из хранилища сертификатов пользователя, если их не отключили файлом рядом с программой
                if (CryptoRegistry.CryptoProviders.ContainsKey(CryptoProviders.Common.CryptoProviderType.UKEP)
                    && !System.IO.File.Exists(System.IO.Path.Combine(Shared.GetAppPath(), S.CONFIG.NO_UKEP_FILE)))
                {
                    // Certificate-store keys come after registry containers and are added only
                    // when no container already holds their user id, so a registry container wins
                    // for the same id. The whole set is skipped when no UKEP provider is
                    // registered or the opt-out file exists in the application folder.
                    foreach (var certificate in CryptoProviders.UKEP.UKEP.StoreCertificates())
                    {
                        var ukep = new KeyInstance(certificate, true);
                        if (!keys.ContainsKey(ukep.Container.UserId))
                        {
                            keys.Add(ukep.Container.UserId, ukep);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Выгружает ключ <see cref="KeyInstance">KeyInstance</see> из сессии, чтобы загрузить заново
        /// </summary>
		public void UnloadKey()
        {
            // Evicts the cached password, destroys the key context and clears activeKey, so the
            // next LoadKey prompts again. With no active key it throws, which is why
            // ChangePasswordInit and PrepareCSRCreation test activeKey before calling it.
            if (activeKey != null)
            {
                cache.Evict(activeKey.Container.UserId);
                activeKey.Context.Destroy();
                activeKey = null;
            } else throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_LOADED), null);
            
        }

        /// <summary>
        /// Completes a newly issued key. LoadKey with newKey true accepts a key that has no
        /// certificate yet, and the certificate is then stored on the key just made active. The
        /// ten-day deadline applies to the media and password prompts.
        /// </summary>
        public void FinalizeKey(string UserId, byte[] certificate)
        {
            LoadKey(UserId, DateTime.Now.AddDays(10), true);
            activeKey.StoreCertificate(certificate);
        }

        /// <summary>
        /// Выбор алгоритма криптопровайдера 
        /// </summary>
        
        public CryptoProviders.Common.CryptoProviderType SelectCryptoProvider(string UserId,
            List<string> lstAllowedCryptoProviderNames)
        {
            // Returns the provider type for a user id. A known key's container type wins; only an
            // unknown user is asked to choose, from the names the server allows, within thirty
            // minutes.
            KeyInstance keyInstance;

            lock (keysLock)
                keys.TryGetValue(UserId, out keyInstance);
            
            DateTime deadline = DateTime.Now.AddMinutes(30);
            CryptoProviders.Common.CryptoProviderType cryptoProviderType;

            // In this branch the allowed list is joined for the log, so it must not be null here.
            // A UI error string aborts with a GARDELIXException.
            if (keyInstance == null)
            {
                // способ формирования CSR не определен - программа запрашивает у пользователя
                Shared.Log("Криптопровайдеры, разрешенные сервером: " + string.Join(",", lstAllowedCryptoProviderNames.ToArray()));
                var error = Forms.UI.SelectCryptoProvider(lstAllowedCryptoProviderNames, deadline, out cryptoProviderType);
                if (error != null) throw new GARDELIXException(error, null);
            }
            else
            {
                cryptoProviderType = keyInstance.Container.Type;
            }

            return cryptoProviderType;
        }

        /// <summary>
        /// Applies the configuration sent at session start. It is first stored through
        /// Shared.SetConfiguration, then the session is marked open, an update download may start
        /// and the password policy is rebuilt from the config.
        /// </summary>
        public void OpenSession(JObject config)
        {
            // В config приходят сведения о НСИ в старом формате:
            // "policy": {
            //    "auto_disconnect_timeout": 5,
            //    "allowed_algorithms": [{"pso":2016}, {"pso":2001}, {"pso":2012}, {"pso":2013}]
            //},
            Shared.SetConfiguration(config);

            // The session is marked open before the update download, so an exception from
            // UpdateManager still leaves isOpen true.
            isOpen = true;

            JToken updateTo, url, hash;

            config.TryGetValue(S.PARAM.JSON_PARAM_UPDATE_TO, out updateTo);
            config.TryGetValue(S.PARAM.JSON_PARAM_URL, out url);
            config.TryGetValue(S.PARAM.JSON_PARAM_HASH, out hash);

            // An update starts only when all three parameters exist, none is JSON null and the
            // target converts to a non-null string. For example, a config whose update target is
            // null skips the download.
            if (updateTo != null && url != null && hash != null
                && (updateTo.Type != JTokenType.Null) && (url.Type != JTokenType.Null) && (hash.Type != JTokenType.Null)
                && (updateTo.Value<string>() != null))
            {
                UpdateManager updateManager = new UpdateManager(updateTo.Value<string>(), url.Value<string>(),
                    hash.Value<string>());
                updateManager.DownloadUpdate();
            }

            // When the policy section is absent, the policy is built from null; the log line shows
            // whatever text PasswordPolicy produces.
            passwordPolicy = new PasswordPolicy(config.ContainsKey(S.CONFIG.PASSWORD_POLICY) ?
                config[S.CONFIG.PASSWORD_POLICY].Value<JObject>() : null);
            Shared.Log(String.Format("Получена парольная политика:\n{0}", passwordPolicy));
        }

        public void CloseSession()
        {
            isOpen = false;
        }

        public void GenerateNewSessionToken()
        {
            sessionToken = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Token-event callback for a plugged token. For every key id the token reports, a key
        /// already in the dictionary has its provider told about the token, and an unknown id is
        /// added with the key instance the token builds. It takes the same lock as EnumerateKeys
        /// and the lookups.
        /// </summary>
        public void TokenInserted(Tokens.PhysicalToken token)
        {
            Shared.Log("Токен подключен, serial: " + token.Serial);
            lock (keysLock)
            {
                foreach (string id in token.Keys)
                {
                    KeyInstance keyInstance;
                    if (keys.TryGetValue(id, out keyInstance))
                    {
                        keyInstance.CryptoProvider.TokenPluggedIn(token);
                    }
                    else
                    {
                        keys.Add(id, token.GetKeyInstance(id));
                    }
                }
            }
        }

        /// <summary>
        /// Token-event callback for a removed token. For each of its key ids that the dictionary
        /// knows, the active key is unloaded if it is that key, and the cached password is evicted.
        /// The provider is then told the token is gone. Any exception is logged with the session id
        /// and not rethrown, so it never propagates out of the callback.
        /// </summary>
        public void TokenRemoved(Tokens.PhysicalToken token)
        {
            Shared.Log("Токен отключен от порта, серийник: " + token.Serial);
            try
            {
                lock (keysLock)
                {
                    foreach (string id in token.Keys)
                    {
                        if (keys.ContainsKey(id))
                        {
                            // The null-conditional chain makes this test false when no key is
                            // active.
                            if (activeKey?.Container?.UserId == id)
                            {
                                Shared.Log("выгружаю ключ " + id + " так как токен " + token.Serial + " отключен от порта");
                                UnloadKey();
                            }
                            // Evicting keys that are not active as well means a reinserted token
                            // asks for the password again.
                            cache.Evict(id);
                        }
                    }
                }
                Shared.Log("Закрываю pkcs11 сессию");
                token.CryptoProvider.TokenRemoved(token);
            }
            catch (Exception ex)
            {
                Shared.Log("Исключение в сессии " + id);
                Shared.Log(ex);
            }
        }

        /// <summary>
        /// Removes a key for a user id. With containerOnly true, only the registry entry and the
        /// dictionary entry go, with no prompt. Otherwise the user must first confirm with a
        /// password the key accepts, and the provider deletes the key material before the container
        /// is removed.
        /// </summary>
        public void DeleteKey(string userId, bool containerOnly)
        {
            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(userId, out keyInstance);
            if (keyInstance == null)
                throw new GARDELIXException(LS(I.ERR_KEY_NOT_FOUND), null);
            if (!containerOnly)
            {
                Passwords.MaskedBuffer password;
                // The cache is evicted before every prompt, so even a cached password is never
                // reused and each wrong entry opens the dialog again. The loop ends only on an
                // accepted password or an exception. CheckPassword's newKey flag is true when the
                // key has no certificate.
                do
                {
                    // всегда запрашиваем пароль, чтобы подтвердить операцию:
                    cache.Evict(userId);
                    password = GetPassword(userId, keyInstance.IsHardware,
                        DateTime.Now.AddMinutes(30));
                }
                while (!keyInstance.CheckPassword(password, keyInstance.Certificate == null));

                keyInstance.CryptoProvider.DeleteKey(keyInstance.Context);
            }
            CryptoRegistry.RemoveCryptoContainer(keyInstance.Container);
            lock (keysLock)
            {
                keys.Remove(userId);
            }
        }

        /// <summary>
        /// Инициализация контекста пароля. Нужно для InitPreLoadKey
        /// </summary>
        internal String NewPasswordContext(string UserId, bool twoPasswords, bool changePassword = false)
        {
            // Creates a password context for loading or confirming a key and returns its id for
            // later messages. The context starts with an empty MaskedBuffer as its password.
            // twoPasswords becomes NewPassword, which PreLoadKeyAskPassword passes to
            // CheckPassword, and changePassword sets ChangePassword.
            String contextId = Guid.NewGuid().ToString();

            // An entry already stored under the id has its password disposed and is removed before
            // the new one is added, since Dictionary.Add throws on a duplicate key.
            if (weakPasswords.ContainsKey(contextId))
            {
                PasswordContext oldContext = weakPasswords[contextId];
                if (oldContext.Password != null)
                {
                    oldContext.Password.Dispose();
                    oldContext.Password = null;
                }
                weakPasswords.Remove(contextId);
            }

            PasswordContext context = new PasswordContext()
            {
                Id = contextId,
                UserId = UserId,
                NewPassword = twoPasswords,
                ChangePassword = changePassword,
                Password = new Passwords.MaskedBuffer()
            };

            weakPasswords.Add(contextId, context);
            return contextId;
        }

        /// <summary>
        /// Unknown ids give null rather than an exception, so callers must check the result.
        /// </summary>
        internal PasswordContext GetPasswordContext(string contextId)
        {
            PasswordContext context;
            if (weakPasswords.TryGetValue(contextId, out context))
            {
                return context;
            }
            return null;
        }

        /// <summary>
        /// A null context is ignored; otherwise the entry is removed from weakPasswords before the
        /// context is disposed.
        /// </summary>
        internal void RemovePasswordContext(PasswordContext context)
        {
            if (context != null)
            {
                Shared.Log("Удален контекст " + context.Id);
                weakPasswords.Remove(context.Id);
                context.Dispose();
            }
        }

        /// <summary>
        /// First step of a password change; returns the context id that ChangePasswordAsk and
        /// ChangePasswordFinish work on. Any active key is unloaded first. A user without a known
        /// key can only proceed through the saved nokeyContext, and UKEP keys are refused. For a
        /// known key, media must appear within 50 seconds, and the current password is asked for
        /// until the key accepts it and is then kept as OldPassword.
        /// </summary>
        internal string ChangePasswordInit(string UserId)
        {
            if (activeKey != null)
            {
                UnloadKey();
            }

            PasswordContext useContext = null;

            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(UserId, out keyInstance);

            if (keyInstance == null)
            {
                if (nokeyContext != null)
                {
                    useContext = nokeyContext;
                    // Indexer assignment rather than Add, so re-registering a context already
                    // present under this id does not throw.
                    weakPasswords[useContext.Id] = useContext;
                }
                else
                    throw new GARDELIXException(LS(I.ERR_KEY_NOT_FOUND), null);
            }
            else if (keyInstance.IsUKEP)
                throw new GARDELIXException(LS(I.ERR_NO_CHANGE_UKEP), null);

            // This branch runs for every known key. In the nokeyContext case, OldPassword was
            // already set by CreateCSRAskPassword.
            if (useContext == null)
            {
                string contextId = NewPasswordContext(UserId, false, true);
                useContext = GetPasswordContext(contextId);
            }

            // подтверждаем смену пароля старым паролем
            cache.Evict(UserId);
            // keyInstance is null here only in the nokeyContext case, which has no media to check
            // and no old password to ask for.
            if (keyInstance != null)
            {
                if (Forms.UI.MediaPresent(keyInstance, DateTime.Now.AddSeconds(50)))
                {
                    Passwords.MaskedBuffer userInput;
                    // The cache was cleared just above and GetPassword never stores, so each pass
                    // opens the dialog. The loop ends only when the key accepts the input or
                    // GetPassword throws.
                    do
                    {
                        userInput = GetPassword(UserId, keyInstance.IsHardware, DateTime.Now.AddSeconds(50));
                    }
                    while (!keyInstance.CheckPassword(userInput, false));
                    useContext.OldPassword = userInput.Copy();
                }
                else
                {
                    throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_ATTACHED), null);
                }
            }
            return useContext.Id;
        }        

        /// <summary>
        /// Second step of a password change. It checks the media, then asks for the new password
        /// under the session's password policy. Deadline only bounds the media check; the dialog
        /// gets its own ten-minute deadline.
        /// </summary>
        internal void ChangePasswordAsk(PasswordContext context, DateTime Deadline)
        {
            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            if (keyInstance != null && !Forms.UI.MediaPresent(keyInstance, Deadline))
            {
                throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_ATTACHED), null);
            }

            // A password left from an earlier call is disposed first, so if the dialog or the
            // triviality check throws, the context holds no new password.
            if (context.Password != null)
            {
                context.Password.Dispose();
                context.Password = null;
            }

            bool hardware = false;
            CryptoProviders.ICryptoProvider cryptoProvider;
            // Without a known key this is the nokeyContext case, and its cryptoProviderType
            // supplies the hardware flag passed to the dialog.
            if (keyInstance != null)
            {
                hardware = keyInstance.IsHardware;
            }
            else
            {
                cryptoProvider = CryptoRegistry.GetInstance(context.cryptoProviderType);
                hardware = cryptoProvider.Info.Hardware;
            }

            Shared.Log("asking for a new password with policy");
            var UI_error = Forms.UI.GetPassword(
                LS(I.STR_CHANGE_PASS),
                LS(I.STR_CHANGE_PASS_NEW_PASS),
                DateTime.Now.AddMinutes(10),
                out Passwords.MaskedBuffer userInput,
                true,
                hardware,
                passwordPolicy);
            if (UI_error != null) throw new GARDELIXException(UI_error, null);

            // A trivial password can stop this step with CALL_CHANGE_PASSWORD when the warning
            // dialog returns true.
            CheckPasswordTriviality(userInput);
            context.Password = userInput.Copy();
        }

        /// <summary>
        /// Last step of a password change; it needs OldPassword from ChangePasswordInit and
        /// Password from ChangePasswordAsk. When the caller reports the password as weak, a true
        /// answer to the warning aborts with CALL_ASK_PASSWORD, while false lets the change go
        /// ahead.
        /// </summary>
        internal void ChangePasswordFinish(PasswordContext context, bool passwordIsWeak)
        {
            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            if (passwordIsWeak)
            {
                // выбран плохой пароль - UI с сообщением об ошибке
                var dialogResult = Forms.UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30),
                    out var UI_error, true);

                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                if (dialogResult) throw new GARDELIXException("", S.ERROR_LITERAL.CALL_ASK_PASSWORD);
            }

            // For a known key, both passwords go into its own context and its provider performs
            // the change.
            if (keyInstance != null)
            {
                keyInstance.Context.Password = context.OldPassword.Copy();
                keyInstance.Context.NewPassword = context.Password.Copy();
                keyInstance.CryptoProvider.ChangePrivateKeyPassword(keyInstance.Context);
                Shared.Log("пароль изменен");
            }
            else
            {
                // In the nokeyContext case, the change is made on the new key context kept from
                // CSR creation. The saved context is then disposed and cleared, so a later
                // ChangePasswordInit for a user without a key fails with ERR_KEY_NOT_FOUND.
                var cryptoProvider = CryptoRegistry.GetInstance(context.cryptoProviderType);
                context.newKeyContext.Password = context.OldPassword.Copy();
                context.newKeyContext.NewPassword = context.Password.Copy();
                cryptoProvider.ChangePrivateKeyPassword(context.newKeyContext);
                nokeyContext.Dispose();
                nokeyContext = null;
            }
        }

        /// <summary>
        /// Only a trivial password shows the warning. A UI error aborts with that error, a true
        /// result aborts with CALL_CHANGE_PASSWORD, and false returns normally so the caller keeps
        /// the password.
        /// </summary>
        private void CheckPasswordTriviality(Passwords.MaskedBuffer password)
        {
            Shared.Log("checking triviality");
            // проверяем пароль на тривиальность
            if (password.IsTrivial())
            {
                var dialogResult = Forms.UI.WeakPasswordWarning(true, 
                    DateTime.Now.AddSeconds(30), out var UI_error, false);

                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                if (dialogResult) throw new GARDELIXException("", S.ERROR_LITERAL.CALL_CHANGE_PASSWORD);
            }
        }

        /// <summary>
        /// Same pattern as CheckPasswordTriviality, but driven by the password policy result.
        /// passwordPolicy is dereferenced, so OpenSession must have set it.
        /// </summary>
        private void CheckPasswordPolicy(Passwords.MaskedBuffer password)
        {
            var policyCheck = passwordPolicy.CheckPassword(password);
            if (!policyCheck.OK)
            {
                var dialogResult = Forms.UI.WeakPasswordWarning(false,
                    DateTime.Now.AddSeconds(30), out var UI_error, false);

                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                if (dialogResult) throw new GARDELIXException("", S.ERROR_LITERAL.CALL_CHANGE_PASSWORD);
            }
        }

        /// <summary>
        /// First step of the two-step load. It finds the key, needs its media present by Deadline
        /// and asks for the password until the key accepts it, then puts the password into the
        /// context for LoadKeyWithPassword. UKEP keys return at once with the context untouched.
        /// The accepted password is not cached here; that happens in the second step.
        /// </summary>
        internal void PreLoadKeyAskPassword(PasswordContext context, DateTime Deadline)
        {
            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            if (keyInstance == null)
                throw new GARDELIXException(string.Format(LS(I.ERR_KEY_NOT_FOUND), context.UserId), null);

            if (keyInstance.IsUKEP)
            {
                return;
            }
            else if (Forms.UI.MediaPresent(keyInstance, Deadline))
            {
                // An earlier password in the context is disposed first, so repeated calls keep
                // only the latest.
                if (context.Password != null)
                {
                    context.Password.Dispose();
                    context.Password = null;
                }

                Passwords.MaskedBuffer userInput;
                // A cached password is tried first without a dialog; if the key rejects it,
                // eviction makes the next GetPassword prompt the user. context.NewPassword is
                // passed as CheckPassword's newKey flag.
                while (true)
                {
                    userInput = GetPassword(context.UserId,
                        keyInstance.IsHardware, Deadline);
    
                    if (keyInstance.CheckPassword(userInput, context.NewPassword))
                    {
                        break;
                    }
                    else
                    {
                        cache.Evict(context.UserId);
                    }
                }

                // The triviality warning comes after the key has accepted the password, so a
                // trivial but correct password can end this step with CALL_CHANGE_PASSWORD before
                // it is saved in the context.
                CheckPasswordTriviality(userInput);

                context.Password = userInput.Copy();
                return;
            }
            else
            {
                throw new GARDELIXException(LS(I.ERR_KEY_IS_NOT_ATTACHED), null);
            }
        }

        // Загружает ключ с заданным паролем. Требует предварительного вызова PreLoadKeyAskPassword.
        internal void LoadKeyWithPassword(PasswordContext context, bool PasswordIsWeak)
        {
            // ищем ключ в известных
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            if (keyInstance == null)
                throw new GARDELIXException(string.Format(LS(I.ERR_KEY_NOT_FOUND), context.UserId), null);

            // Here a true answer to the weak-password warning aborts with CALL_CHANGE_PASSWORD,
            // unlike ChangePasswordFinish and CreateCSRWithPassword, which use CALL_ASK_PASSWORD.
            if (PasswordIsWeak)
            {
                // выбран плохой пароль - UI с сообщением об ошибке
                var dialogResult = Forms.UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30),
                    out var UI_error, false);

                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                if (dialogResult) throw new GARDELIXException("", S.ERROR_LITERAL.CALL_CHANGE_PASSWORD);
            }

            // UKEP keys only switch the provider's active certificate; the context password is not
            // used.
            if (keyInstance.IsUKEP)
            {
                CryptoProviders.UKEP.UKEP.ActiveCert = keyInstance.Certificate;
                activeKey = keyInstance;
            }
            else
            {
                // The password is not checked again here, since PreLoadKeyAskPassword verified it.
                // It is set on the key context and also cached, so later CheckActiveKey calls find
                // it.
                keyInstance.Context.Password = context.Password.Copy();
                cache.StorePassword(context.UserId, context.Password);

                activeKey = keyInstance; // сообщение обработано полностью

                Shared.Log(string.Format("загружен ключ userId {0} serial {1} slot {2}", activeKey.Container.Id, activeKey.Container.Serial, activeKey.Container.Slot));
            }

            // Covers both branches: a key without a certificate is unloaded, which evicts any
            // password just cached, and the load fails.
            if (activeKey.Certificate == null)
            {
                UnloadKey();
                throw new GARDELIXException(LS(I.ERR_NO_CERTIFICATE), null);
            }
        }

        /// <summary>
        /// Prepares the contexts for a certificate request. It unloads any active key, then either
        /// reuses the user's existing container for a recertification signed by the old key, or
        /// picks media for a new container. The results go into the password context as
        /// signingContext, newKeyContext and token, which CreateCSRAskPassword and
        /// CreateCSRWithPassword read.
        /// </summary>
        internal void PrepareCSRCreation(PasswordContext context)
        {
            // грузим ключ - метод, как правило, вызывается, когда ключ не загружен
            if (activeKey != null)
            {
                UnloadKey();
            }
            // ищем ключ (для случая перевыпуска)
            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            // Recertification needs a known key whose container already has a KeyId; a known key
            // without one is treated like a new key.
            bool recert = keyInstance != null && keyInstance.Container.KeyId != null;

            DateTime deadline = DateTime.Now.AddMinutes(30);

            // тип криптопровайдера определен на предыдущем шаге
            CryptoProviders.ICryptoProvider cryptoProvider = CryptoRegistry.GetInstance(context.cryptoProviderType);
            bool hardware = cryptoProvider.Info.Hardware;

            Tokens.PhysicalToken token;
            // A token is chosen automatically only when exactly one is plugged. With none, or with
            // two or more, token is null and the device dialog below decides.
            if (NativeMessagingHost.getTokenManager().PluggedTokens.Count == 1)
            {
                token = NativeMessagingHost.getTokenManager().PluggedTokens[0];
            }
            else
            {
                token = null;
            }
            // The configuration flag read here defaults to false; when set, it drops the automatic
            // token choice.
            if (Shared.GetConfigBool(S.CONFIG.DENY_RT_ECP_2, false))
            {
                // Запрет использования подключенного токена
                token = null;
            }
            CryptoProviders.Common.CryptoContext signingContext = null;


            Int32 slot;
            CryptoProviders.CryptoContainer container;
            if (recert)
            {
                // запрос создается на основе уже существующего ключа
                container = keyInstance.Container;
                // On recertification the existing container serves both for signing and for the
                // new key context, and no device dialog appears.
                signingContext = new CryptoProviders.Common.CryptoContext(container);
            }
            else
            {
                // запрашиваем у пользователя носитель для нового ключа
                string path = null;
                // The dialog appears for any software provider, and for a hardware provider when
                // no token was picked automatically; it sets both path and token.
                if (!hardware || token == null)
                {
                    string UI_error = Forms.UI.SelectDevice(cryptoProvider.Info.Type, deadline, out path, out token);
                    if (UI_error != null) throw new GARDELIXException(UI_error, null);
                }
                if (hardware)
                {
                    // выбираем свободный слот
                    if (token == null)
                        throw new GARDELIXException(LS(I.ERR_NO_TOKEN_SELECTED), null);
                    // GetFreeSlot returning -1 means no slot is available for this user, which
                    // fails with the SLOT_NOT_FOUND code.
                    slot = token.GetFreeSlot(context.UserId);
                    if (slot == -1)
                        throw new GARDELIXException(LS(I.ERR_NO_EMPTY_SLOTS), S.ERROR_LITERAL.SLOT_NOT_FOUND);
                    Shared.Log(string.Format("Свободный слот {0}", slot));
                    // Важно! PluggedIn должен предшествовать NewKeyContainer, который учитывает момент подключения
                    cryptoProvider.TokenPluggedIn(token);
                    container = new CryptoProviders.CryptoContainer(cryptoProvider.Info.Type, token.Serial, slot);
                }
                else
                {
                    if (path == null)
                        throw new GARDELIXException(LS(I.ERR_NO_DISK_SELECTED), null);
                    // Software keys get a generated container id and slot 0. Location keeps the
                    // first two characters of the chosen path only when the application path does
                    // not start with that path. For example, path E:\ with the application on C:\
                    // stores E:.
                    container = new CryptoProviders.CryptoContainer(cryptoProvider.Info.Type, CryptoProviders.Common.Utils.GenerateContainerId(), 0);
                    if (!Shared.GetAppPath().StartsWith(path))
                    {
                        // если это не тот диск, на котором записан сам плагин, запоминаем букву диска
                        container.Location = path.Substring(0, 2);
                    }
                }
                // New containers carry the user id, the user name and the organization from the
                // request data.
                container.UserId = context.UserId;
                container.UserName = context.UserName;
                container.Organization = context.csrData.Organization;
            }

            CryptoProviders.Common.CryptoContext newKeyContext = new CryptoProviders.Common.CryptoContext(container);

            // сохраняем полученные данные в контексте
            context.signingContext = signingContext;
            // These three fields are what the later CSR steps read; signingContext stays null
            // unless this is a recertification.
            context.newKeyContext = newKeyContext;
            context.token = token;
        }

        /// <summary>
        /// Final CSR step. It generates the key pair and the PKCS#10 request, signs the request
        /// with the old key on recertification, and replaces the user's registry container with the
        /// new one. It returns a JSON object with requestPem and, when signed, keyId and the base64
        /// requestSignature.
        /// </summary>
        internal JObject CreateCSRWithPassword(PasswordContext context, bool PasswordIsWeak)
        {
            // Шаг 3. Процедура формирует CSR, подписывает его, сохраняет ключ во внутреннее хранилище и возвращает 
            // запрос PKCS#10 в формате PEM.

            if (PasswordIsWeak)
            {
                // выбран плохой пароль - UI с сообщением об ошибке
                var dialogResult = Forms.UI.WeakPasswordWarning(false, DateTime.Now.AddSeconds(30),
                    out var UI_error, false);

                if (UI_error != null) throw new GARDELIXException(UI_error, null);
                if (dialogResult) throw new GARDELIXException("", S.ERROR_LITERAL.CALL_ASK_PASSWORD);
            }

            KeyInstance keyInstance;
            lock (keysLock)
                keys.TryGetValue(context.UserId, out keyInstance);

            bool recert = keyInstance != null && keyInstance.Container.KeyId != null;

            // The old key's password is read from the cache, where CreateCSRAskPassword stored it.
            // It replaces the password set on the signing context during that step.
            if (recert && context.signingContext != null)
            {
                Passwords.MaskedBuffer password = cache.GetPassword(context.UserId);
                if (password == null)
                {
                    Shared.Log("В кэше нет пароля для " + context.UserId);
                    throw new GARDELIXException("", S.ERROR_LITERAL.INTERNAL_ERROR); // Это не должно было произойти на этом этапе
                }

                context.signingContext.Password = password.Copy();
            }

            // When the new key's password was not set separately, as in the shared-token case of
            // CreateCSRAskPassword, the context password is used.
            if (context.newKeyContext.Password == null)
            {
                context.newKeyContext.Password = context.Password.Copy();
            }
            
            CryptoProviders.ICryptoProvider cryptoProvider = CryptoRegistry.GetInstance(context.cryptoProviderType);
            byte[] csr;
            try
            {
                // Any failure in key generation or request building is logged and replaced by a
                // single CREATE_CSR_FAILED error.
                context.newKeyContext.CertificateRequestData = context.csrData;

                cryptoProvider.GenerateKeyPair(context.newKeyContext);
                csr = cryptoProvider.MakeCertificateRequest(context.newKeyContext);
            }
            catch (Exception ex)
            {
                Shared.Log(ex);
                throw new GARDELIXException(LS(I.ERR_CREATE_CSR), S.ERROR_LITERAL.CREATE_CSR_FAILED);
            }

            JObject result = new JObject();

            if (context.signingContext != null)
            {
                byte[] signature = cryptoProvider.SignData(context.signingContext, csr);
                result.Add("keyId", context.signingContext.Container.KeyId);
                result.Add("requestSignature", Convert.ToBase64String(signature));
            }

            // The old container is dropped with containerOnly true, so no password prompt appears
            // and the provider does not delete key material. This also removes the user from the
            // keys dictionary, and this method does not add the new container there.
            if (keyInstance != null)
                DeleteKey(context.UserId, true);

            context.newKeyContext.Container.Request = csr;

            Shared.Log("Буду сохранять метаданные нового ключа на токене. Токен: " + (context.token == null ? "(null)" : context.token.Serial));
            // Token metadata is written only when a token was chosen; software keys skip it.
            context.token?.NewKey(context.newKeyContext.Container, csr);
            // The container now holds the request and is persisted and registered after the old
            // entry is gone.
            context.newKeyContext.Container.Persist();

            CryptoRegistry.AddCryptoContainer(context.newKeyContext.Container);
                       
            result.Add("requestPem", CryptoProviders.Common.Utils.der2pem(csr, "CERTIFICATE REQUEST", 64));

            return result;
        }
        
        /// <summary>
        /// Starts the CSR flow. It registers a context with NewPassword true, the request data and
        /// the chosen provider type, then runs PrepareCSRCreation at once, which may unload the
        /// active key and open device dialogs. An exception there propagates and no id is returned.
        /// </summary>
        internal String NewPasswordContext(string UserId, string UserName, CryptoProviders.Common.CsrData csrData,
            CryptoProviders.Common.CryptoProviderType cryptoProviderType)
        {
            String contextId = Guid.NewGuid().ToString();

            if (weakPasswords.ContainsKey(contextId))
            {
                PasswordContext oldContext = weakPasswords[contextId];
                if (oldContext.Password != null) {
                    oldContext.Password.Dispose();
                    oldContext.Password = null;
                }
                weakPasswords.Remove(contextId);
            }
            
            PasswordContext context = new PasswordContext()
            {
                Id = contextId,
                UserId = UserId,
                NewPassword = true,
                UserName = UserName,
                csrData = csrData,
                cryptoProviderType = cryptoProviderType,
                Password = new Passwords.MaskedBuffer()
            };

            weakPasswords.Add(contextId, context);
            PrepareCSRCreation(context);

            return contextId;
        }

        /// <summary>
        /// True only when a signing context exists, both providers are hardware and both containers
        /// report the same serial, that is, old and new keys on one token. CreateCSRAskPassword
        /// then asks for one password instead of two.
        /// </summary>
        private bool ContextsAreTheSameHardware(PasswordContext context) {
            if (context.signingContext == null) {
                return false;
            }
            CryptoProviders.ICryptoProvider signCP = CryptoRegistry.GetInstance(context.signingContext.Container.Type);
            CryptoProviders.ICryptoProvider newKeyCP = CryptoRegistry.GetInstance(context.newKeyContext.Container.Type);

            bool signOnHardware = signCP.Info.Hardware;
            bool newKeyOnHardware = newKeyCP.Info.Hardware;

            return (signOnHardware && newKeyOnHardware && 
                context.signingContext.Container.Serial == context.newKeyContext.Container.Serial);
        }

        /// <summary>
        /// Collects the passwords that CreateCSRWithPassword needs. Each dialog has a ten-minute
        /// deadline, a UI error aborts, and the Deadline parameter itself is not used.
        /// </summary>
        internal void CreateCSRAskPassword(PasswordContext context, DateTime Deadline)
        {
            CryptoProviders.ICryptoProvider signCP = (context.signingContext == null ? null :
                CryptoRegistry.GetInstance(context.signingContext.Container.Type));
            CryptoProviders.ICryptoProvider newKeyCP = CryptoRegistry.GetInstance(context.newKeyContext.Container.Type);

            Passwords.MaskedBuffer userInput;
            string UI_error;

            // Shared token: one password must open the signing context. It is then checked for
            // triviality and against the policy, kept as context.Password for the new key and
            // cached for the signing step.
            if (ContextsAreTheSameHardware(context))
            {
                do
                {
                    UI_error = Forms.UI.GetPassword(
                        LS(I.STR_NEW_KEY_CREATION),
                        LS(I.STR_TOKEN_PASSWORD),
                        DateTime.Now.AddMinutes(10),
                        out userInput,
                        false, 
                        true,
                        null);
                    if (UI_error != null) throw new GARDELIXException(UI_error, null);
                    context.signingContext.Password = userInput.Copy();
                }
                while (!signCP.CheckPassword(context.signingContext, false));

                CheckPasswordTriviality(userInput);
                CheckPasswordPolicy(userInput);
                context.Password = userInput.Copy();
                cache.StorePassword(context.UserId, userInput);
            }
            else
            {
                // Separate media: the old key's password is asked for until its provider accepts
                // it, then cached, since CreateCSRWithPassword reads the signing password from the
                // cache.
                if (context.signingContext != null)
                {
                    do
                    {
                        UI_error = Forms.UI.GetPassword(
                            LS(I.STR_NEW_KEY_CREATION),
                            LS(I.STR_OLD_KEY_PASSWORD),
                            DateTime.Now.AddMinutes(10),
                            out userInput,
                            false,
                            signCP.Info.Hardware,
                            null);
                        if (UI_error != null) throw new GARDELIXException(UI_error, null);
                        context.signingContext.Password = userInput.Copy();
                    }
                    while (!signCP.CheckPassword(context.signingContext, false));
                    cache.StorePassword(context.UserId, userInput);
                }

                bool newKeyOnHardware = newKeyCP.Info.Hardware;
                // For a hardware token the new password must be accepted, so the dialog repeats
                // until it is. For a software key the loop runs once: with Info.Hardware false,
                // the first entry is kept whatever it is. The dialog receives the password policy
                // in both cases.
                do
                {
                    UI_error = Forms.UI.GetPassword(
                        LS(I.STR_NEW_KEY_CREATION),
                        newKeyOnHardware ?
                            LS(I.STR_TOKEN_PASSWORD) :
                            LS(I.STR_NEW_KEY_PASSWORD),
                        DateTime.Now.AddMinutes(10),
                        out userInput,
                        !newKeyOnHardware,
                        newKeyCP.Info.Hardware,
                        passwordPolicy);
                    if (UI_error != null) throw new GARDELIXException(UI_error, null);

                    context.newKeyContext.Password = userInput.Copy();
                }
                while (newKeyOnHardware && !newKeyCP.CheckPassword(context.newKeyContext, false));

                // проверим пароль на тривиальность
                try
                {
                    CheckPasswordTriviality(userInput);
                }
                catch (GARDELIXException ex)
                {
                    // When the user chooses to change a trivial new-key password, the new key
                    // context and the typed password are saved in nokeyContext, replacing and
                    // disposing any earlier one. A following ChangePasswordInit for a user without
                    // a known key can then change the new key's password. Other error codes
                    // propagate unchanged.
                    if (ex.Code == S.ERROR_LITERAL.CALL_CHANGE_PASSWORD)
                    {
                        if (nokeyContext != null)
                        {
                            nokeyContext.Dispose();
                        }
                        nokeyContext = new PasswordContext
                        {
                            Id = Guid.NewGuid().ToString(),
                            UserId = context.UserId,
                            OldPassword = userInput.Copy(),
                            cryptoProviderType = newKeyCP.Info.Type,
                            newKeyContext = context.newKeyContext,
                            ChangePassword = true
                        };
                        throw ex;
                    }
                    throw;
                };

                // Reached only when the triviality check passes or the user keeps the password.
                context.Password = userInput.Copy();
            }
        }
    }
}
