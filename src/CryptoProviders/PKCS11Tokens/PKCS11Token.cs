namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
	using GARDELIX.CryptoProviders.Common;
	using System;
	using System.Collections.Generic;
	using Net.Pkcs11Interop.Common;
	using Net.Pkcs11Interop.HighLevelAPI;
	using System.Diagnostics;
	using GARDELIX.Passwords;
	using System.Text;

	public abstract class PKCS11Token
	{
		protected Pkcs11 pkcs11;
		protected Session session;

		protected ObjectHandle hPublicKey = null;
		protected ObjectHandle hPrivateKey = null;
		protected ObjectHandle hCertificate = null;

		private Slot slot = null;
		private MaskedBuffer mbPin = null;
		private string id;

		internal abstract Slot FindSlot(string Serial);
		internal abstract byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts);
		internal abstract List<ObjectAttribute> GetAdditionalAttributes(byte[] bCertificate);

		internal abstract byte[] makeSignature(byte[] data, uint flags);
		public bool HasSession
		{
			get { return session != null; }
		}

		public bool LoggedIn { get; private set; }
		public int Version { get; protected set; }
		public string Model { get; protected set; }
		/// <summary>
		/// The library is loaded in single-threaded mode, so all calls must come from one thread.
		/// </summary>
		internal PKCS11Token(string LibraryName)
		{
			// Все потоки внешнего приложения работают в приложении в одном потоке
			pkcs11 = new Pkcs11(LibraryName, AppType.SingleThreaded); 	
		}

		/// <summary>
		/// Any open session is closed first, so only one session is held. The id combines the
		/// serial and the session handle for logging.
		/// </summary>
		public void OpenSession(string Serial)
		{
			var sw = Stopwatch.StartNew();

			if (session != null) { CloseSession(); }

			var slot = FindSlot(Serial);
			if (slot != null)
			{
				session = slot.OpenSession(SessionType.ReadWrite);
				this.slot = slot;
			}

			// no slot for the serial (the token is away): no session, later calls find none
			id = $"{Serial}:{session?.SessionId}";

			sw.Stop();
			Shared.Log($"открыта pkcs11 сессия {id}, затрачено {sw.ElapsedMilliseconds}мс");
		}

		public void CloseSession()
		{
			if (session != null)
			{
				Shared.Log($"pkcs11 сессия {session.SessionId} закрывается");
				try { session.Dispose(); }
				catch { }
				finally { session = null; LoggedIn = false; }
			}
		}

		/// <summary>
		/// Keeps a copy of the PIN after a successful login so ValidateSession can log in again on
		/// a reopened session. The previous copy is disposed first so that only one copy is held.
		/// </summary>
		public bool Login(MaskedBuffer pin)
		{
			if (!ValidateSession()) { LoggedIn = false; return false; }
			// A second call returns true without contacting the token.
			if (LoggedIn) { return true; }

			try
			{
				// Encoding.ASCII turns every non-ASCII character into '?', so the PIN sent to the
				// token can differ from the one typed.
				session.Login(CKU.CKU_USER, Encoding.ASCII.GetBytes(pin.CopyText()));
				LoggedIn = true;
				mbPin?.Dispose();
				mbPin = pin.Copy();

				return true;

			}
			catch (Exception e)
			{
				LoggedIn = false;
				throw e;
			}
		}

		/// <summary>
		/// Errors from the token are ignored and LoggedIn is cleared anyway. The stored PIN copy is
		/// kept, so a later session reopen logs in again.
		/// </summary>
		public void Logout()
		{
			if (session != null)
			{
				try { session.Logout(); }
				catch { }
				LoggedIn = false;
			}
		}

		/// <summary>
		/// Clears the certificate handle because a freshly generated pair has no certificate yet.
		/// </summary>
		public void GenerateKeyPair(Mechanism mechanism, List<ObjectAttribute> publicKeyAttributes, List<ObjectAttribute> privateKeyAttributes)
		{
			if (!ValidateSession()) { return; }
			session.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes, out hPublicKey, out hPrivateKey);
			hCertificate = null;
		}

		public byte[] CreateCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
		{
			byte[] bCSR = null;
			if ((session == null) || (hPrivateKey == null) || (hPublicKey == null)) { return bCSR; }
			bCSR = makeCSR(dn, attrs, exts);
			return bCSR;
		}

		/// <summary>
		/// Checks the session with a cheap info call. If the token reports the handle invalid, it
		/// reopens a read-write session on the remembered slot and logs in again with the stored
		/// PIN copy, so callers can go on after the token drops the session.
		/// </summary>
		internal bool ValidateSession(bool log = false)
		{
			if (session == null)
			{
				if (log) { Shared.Log("ValidateSession: session==null"); }
				return false;
			}

			try
			{
				session.GetSessionInfo();
				if (log) { Shared.Log("ValidateSession: true"); }
				return true;
			}
			catch (Pkcs11Exception ex)
			{
				if (log)
					Shared.Log($"ValidateSession: Pkcs11Exception: {ex}");

				// Only this error triggers a reopen. Any other PKCS#11 error, or any other
				// exception, just returns false and leaves the session as it was.
				if (ex.Message.Contains("CKR_SESSION_HANDLE_INVALID"))
				{
					Shared.Log("Сессия больше не действительна, открываю ее заново");

					// LoggedIn is cleared and the dead session is closed before the new one opens.
					// If no PIN copy exists, the method still returns true but LoggedIn stays
					// false.
					LoggedIn = false;
					CloseSession();
					// The slot is only remembered by a successful OpenSession, so a session that
					// was never opened cannot be restored.
					if (slot == null)
					{
						Shared.Log("Ошибка - сессия ранее не была открыта");
						return false;
					}

					var sw = Stopwatch.StartNew();
					session = slot.OpenSession(SessionType.ReadWrite);
					id = $"{slot.GetTokenInfo().SerialNumber.ToUpper()}:{session.SessionId}";
					sw.Stop();
					Shared.Log($"Открыта pkcs11 сессия {id}, затрачено {sw.ElapsedMilliseconds}мс");

					// A failed re-login throws out of this catch block rather than returning
					// false.
					if (mbPin != null)
					{
						sw.Restart();
						session.Login(CKU.CKU_USER, Encoding.ASCII.GetBytes(mbPin.CopyText()));
						sw.Stop();
						Shared.Log($"Повторный логин выполнен за {sw.ElapsedMilliseconds}мс");

						LoggedIn = true;
					}
					return true;
				}
				if (log)
					Shared.Log(ex);
				return false;
			}
			catch (Exception ex)
			{
				if (log)
					Shared.Log($"ValidateSession: exception: {ex}");
				return false;
			}
		}

		/// <summary>
		/// hCertificate is cleared before creation so that a failed write leaves no handle to an
		/// earlier certificate. CKA_TOKEN true makes the object persistent, and CKA_PRIVATE false
		/// makes it readable without login.
		/// </summary>
		internal bool SaveCertificateDER(string strKeyId, byte[] bCertificate)
		{
			if (!ValidateSession()) { return false; }

			// PKCS#11 (2 - 32) v.2.40  «Cryptographic Token Interface Base Specification Version 2.40»
			// When a certificate object is created, the attributes CKA_CERTIFICATE_TYPE, CKA_SUBJECT,
			// and CKA_VALUE must be specified in the new object. The object
			// can (and should) also include CKA_ID and CKA_ISSUER. For X.509 certificates (i.e.,
			// where CKA_CERTIFICATE_TYPE is CKC_X_509), the attributes CKA_SERIAL_NUMBER and
			// CKA_SUBJECT should also be specified if CKA_ISSUER is specified. This is due to
			// the fact that X.509 allows several different certificates to exist with the same values of
			// the issuer/subject attributes. CKA_URL is reserved for certificate objects that contain
			// a URL which can be used to retrieve a certificate if a local cache copy does not exist.
			// If a certificate can be treated as a public object (this is recommended where
			// possible), then the CKA_PRIVATE attribute must be set to CK_FALSE

			List<ObjectAttribute> objectAttributes = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				new ObjectAttribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
				new ObjectAttribute(CKA.CKA_ID, strKeyId),
				new ObjectAttribute(CKA.CKA_TOKEN, true),    // нужен для сертификатов Госключ, т.к. 
															 // они освобождают место при записи токен-обьекта (133мс. против 813мс.)
				new ObjectAttribute(CKA.CKA_PRIVATE, false),
				new ObjectAttribute(CKA.CKA_VALUE, bCertificate)
			};
			objectAttributes.AddRange(GetAdditionalAttributes(bCertificate));

			hCertificate = null;
			try
			{
				hCertificate = session.CreateObject(objectAttributes);
				return true;  // it's a success
			}
			catch (Exception e)
			{
				Shared.Log(e);
			}
			return false;  // it's a failure
		}

		public bool LoadPrivateKey(string strKeyId, bool validate = true)
		{
			if (validate && !ValidateSession(true))
			{
				Shared.Log("LoadPrivateKey --- ValidateSession --- false!!!");
				return false;
			}

			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};
			// FindObjects(1) returns at most one handle, so a count other than 1 here means no
			// object has this id.
			try
			{
				// Поиск в начале // Начинаем поиск объектов
				session.FindObjectsInit(listCKA);

				// Ищем первый подходящий объект
				List<ObjectHandle> listOH = session.FindObjects(1);

				// Заканчиваем поиск объектов
				session.FindObjectsFinal();

				if (listOH.Count != 1)
					throw new Exception(string.Format("Количество закрытых ключей {0} = {1}", strKeyId, listOH.Count));

				hPrivateKey = listOH[0];

				return true;  // it's a success
			}
			catch (Exception e)
			{
				Shared.Log(e);
				return false;  // it's a failure
			}
		}
		public bool LoadPrivateKeyOrFail(string strKeyId)
		{
			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};

			// Начинаем поиск объектов
			session.FindObjectsInit(listCKA);

			// Ищем первый подходящий объект
			List<ObjectHandle> listOH = session.FindObjects(1);

			// Заканчиваем поиск объектов
			session.FindObjectsFinal();

			if (listOH.Count != 1)
				throw new Exception(string.Format("Количество объектов = {0}", listOH.Count));

			hPrivateKey = listOH[0];

			return true;  // it's a success
		}

		public bool DeletePrivateKey(string strKeyId)
		{
			if (!ValidateSession()) { return false; }
			// Passes false because the session was validated one line above.
			if (LoadPrivateKey(strKeyId, false))
			{
				try
				{
					session.DestroyObject(hPrivateKey);
					this.hPrivateKey = null;
					return true;  // it's a success
				}
				catch
				{
					return false;  // it's a failure
				}
			}
			return false;  // it's a failure
		}

		public bool LoadPublicKey(string strKeyId)
		{
			if (session == null) { return false; }

			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};
			try
			{
				// Начинаем поиск объектов
				session.FindObjectsInit(listCKA);

				// Ищем первый подходящий объект
				List<ObjectHandle> listOH = session.FindObjects(1);

				// Заканчиваем поиск объектов
				session.FindObjectsFinal();

				if (listOH.Count != 1)
					throw new Exception(string.Format("Количество объектов = {0}", listOH.Count));

				this.hPublicKey = listOH[0];

				return true;  // it's a success
			}
			catch
			{
				return false;  // it's a failure
			}
		}
		public bool LoadPublicKeyOrFail(string strKeyId)
		{
			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};

			// Начинаем поиск объектов
			session.FindObjectsInit(listCKA);

			// Ищем первый подходящий объект
			List<ObjectHandle> listOH = session.FindObjects(1);

			// Заканчиваем поиск объектов
			session.FindObjectsFinal();

			if (listOH.Count != 1)
				throw new Exception(string.Format("Количество объектов = {0}", listOH.Count));

			this.hPublicKey = listOH[0];

			return true;  // it's a success
		}

		public bool DeletePublicKey(string strKeyId)
		{
			if (!ValidateSession()) { return false; }
			if (LoadPublicKey(strKeyId))
			{
				try
				{
					session.DestroyObject(hPublicKey);
					this.hPublicKey = null;
					return true;  // it's a success
				}
				catch
				{
					return false;  // it's a failure
				}
			}
			return false;  // it's a failure
		}

		public bool LoadCertificate(string strKeyId, bool validate = true)
		{
			Shared.Log("Загружаю сертификат " + strKeyId);
			if (validate && !ValidateSession()) { 
				Shared.Log("Ошибка проверки сессии");
				return false; }

			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};
			try
			{
				// Начинаем поиск объектов
				session.FindObjectsInit(listCKA);

				// Ищем первый подходящий объект
				List<ObjectHandle> listOH = session.FindObjects(1);

				// Заканчиваем поиск объектов
				session.FindObjectsFinal();

				if (listOH.Count != 1)
					throw new Exception(string.Format("Количество сертификатов {0} = {1}", strKeyId, listOH.Count));

				this.hCertificate = listOH[0];

				Shared.Log("Сертификат "+strKeyId+" загружен");

				return true;  // it's a success
			}
			catch (Exception e)
			{
				Shared.Log(e);
				return false;  // it's a failure
			}
		}
		public bool LoadCertificateOrFail(string strKeyId)
		{
			List<ObjectAttribute> listCKA = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};

			// Начинаем поиск объектов
			session.FindObjectsInit(listCKA);

			// Ищем первый подходящий объект
			List<ObjectHandle> listOH = session.FindObjects(1);

			// Заканчиваем поиск объектов
			session.FindObjectsFinal();

			if (listOH.Count != 1)
				throw new Exception(string.Format("Количество объектов = {0}", listOH.Count));

			this.hCertificate = listOH[0];

			return true;  // it's a success
		}

		public bool DeleteCertificate(string strKeyId)
		{
			if (!ValidateSession()) { return false; }
			if (LoadCertificate(strKeyId))
			{
				try
				{
					session.DestroyObject(hCertificate);
					this.hCertificate = null;
					return true;  // it's a success
				}
				catch
				{
					return false;  // it's a failure
				}
			}
			return false;  // it's a failure
		}

		/// <summary>
		/// The result covers only the two keys. Whether the certificate was deleted does not affect
		/// it.
		/// </summary>
		public bool DeleteAll(string strKeyId)
		{
			bool bPrivateKeyDeleted = DeletePrivateKey(strKeyId);
			bool bPublicKeyDeleted = DeletePublicKey(strKeyId);
			bool bCertificateDeleted = DeleteCertificate(strKeyId);
			return (bPrivateKeyDeleted && bPublicKeyDeleted);
		}

		/// <summary>
		/// All three loads run even if an earlier one fails, so every handle that can be refreshed
		/// is refreshed.
		/// </summary>
		public bool LoadAll(string strKeyId)
		{
			bool bPrivateKeyLoaded = LoadPrivateKey(strKeyId);
			bool bPublicKeyLoaded = LoadPublicKey(strKeyId);
			bool bCertificateLoaded = LoadCertificate(strKeyId);
			return (bPrivateKeyLoaded && bPublicKeyLoaded && bCertificateLoaded);
		}

		/// <summary>
		/// Each object is renamed on its own; false tells that a rename failed (or there was no
		/// session), which may leave mixed ids.
		/// </summary>
		public bool SetKeyId(string strKeyId)
		{
			if (!ValidateSession()) { return false; }
			bool renamed = true;

			List<ObjectAttribute> PrivatePublicKeyAttr = new List<ObjectAttribute>() {
				new ObjectAttribute(CKA.CKA_ID, strKeyId)
			};
			try
			{
				if (hPrivateKey != null)
				{
					session.SetAttributeValue(hPrivateKey, PrivatePublicKeyAttr);
				}
			} catch { renamed = false; }
			try
			{
				if (hPublicKey != null)
				{
					session.SetAttributeValue(hPublicKey, PrivatePublicKeyAttr);
				}
			} catch { renamed = false; }
			try
			{
				if (hCertificate != null)
				{
					session.SetAttributeValue(hCertificate, PrivatePublicKeyAttr);
				}
			} catch { renamed = false; }
			return renamed;
		}

		public bool ChangePIN(MaskedBuffer oldPin, MaskedBuffer newPin)
		{
			if (!ValidateSession()) { return false; }
			try
			{
				session.SetPin(Encoding.ASCII.GetBytes(oldPin.CopyText()), Encoding.ASCII.GetBytes(newPin.CopyText()));
				// a reopened session logs in again with the new PIN
				mbPin?.Dispose();
				mbPin = newPin.Copy();
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Signs with the slot's "active" certificate and private key. A failed load throws instead
		/// of returning null. Null comes back only when the session is invalid.
		/// </summary>
		public byte[] Pkcs7Sign(CryptoContext context, byte[] data, uint flags = 0)
		{
			byte[] signature = null;
			if (!ValidateSession()) { return signature; }

			string strKeyId = string.Format("slot[{0}][active]", context.Container.Slot);
			// Validation is skipped here because ValidateSession has just run.
			if (LoadCertificate(strKeyId, false))
			{
				if (LoadPrivateKey(strKeyId, false))
				{
					signature = makeSignature(data, flags);
					return signature;
				}
				else
					throw new Exception("Не удалось загрузить закрытый ключ");
			}
			else
				throw new Exception("Не удалось загрузить сертификат");
		}

		/// <summary>
		/// The order matters. The new certificate is first written under the "new" id, then the old
		/// "active" objects are deleted, then the "new" objects are loaded into the handles, and
		/// finally those handles are renamed to "active". That way a slot keeps exactly one
		/// "active" set. Key ids have the form slot[N][active] or slot[N][new].
		/// </summary>
		public void StoreCertificate(CryptoContext context, byte[] certificate)
		{
			// Сохраняем сертификат под ключом ID='new'; если не записался, старые ключи не трогаем
			if (!SaveCertificateDER(string.Format("slot[{0}][new]", context.Container.Slot), certificate))
				throw new Exception("Не удалось записать сертификат на токен");

			// Удаляем сертификат из токена с ключом ID='active'
			var strKeyAct = string.Format("slot[{0}][active]", context.Container.Slot);
			var strKeyNew = string.Format("slot[{0}][new]", context.Container.Slot);
			this.DeleteAll(strKeyAct);

			// Загружаем новый сертификат
			this.LoadAll(strKeyNew);

			// Устанавливаем новому сертификату ID='active'
			if (!this.SetKeyId(strKeyAct))
				throw new Exception("Не удалось назначить ключам на токене ID='active'");

			context.Container.Request = null;
			context.Container.Certificate = certificate;
			context.Container.Persist();
		}

		/// <summary>
		/// Unloads the library. Sessions are not closed here.
		/// </summary>
		public void Dispose()
		{
			pkcs11.Dispose();
		}

		public void DeleteMetadata()
		{
			if (!ValidateSession()) { throw new Exception("Не открыта pkcs11 сессия"); }

			// Метаданные - объект с данными, с лейблом gardelix-metadata 
			List<ObjectAttribute> attributes = new List<ObjectAttribute>()
			{
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_DATA),
				new ObjectAttribute(CKA.CKA_LABEL, "gardelix-metadata"),
				new ObjectAttribute(CKA.CKA_TOKEN, true)
			};

			// Поиск в начале  // Начинаем поиск объектов
			session.FindObjectsInit(attributes);

			// Ищем первый подходящий объект
			List<ObjectHandle> objects = session.FindObjects(1);

			// Заканчиваем поиск объектов
			session.FindObjectsFinal();

			// Если найдено более одного объекта - что-то не так
			if (objects.Count > 1)
				throw new Exception($"Количество объектов с метаданными: {objects.Count}");

			// Уничтожаем первый объект
			if (objects.Count == 1) session.DestroyObject(objects[0]);
		}

		/// <summary>
		/// Keeps at most one data object labelled gardelix-metadata. The old one is destroyed before
		/// the new one is created, so a failed create leaves no metadata at all.
		/// </summary>
		public void SaveMetadata(byte[] data)
		{
			if (!ValidateSession())
				throw new Exception("Не открыта pkcs11 сессия");

			// Метаданные - объект с данными, с лейблом gardelix-metadata 
			List<ObjectAttribute> attributes = new List<ObjectAttribute>()
			{
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_DATA),
				new ObjectAttribute(CKA.CKA_LABEL, "gardelix-metadata"),
				new ObjectAttribute(CKA.CKA_TOKEN, true)
			};

			// Поиск в начале - старые метаданные удаляем  // Начинаем поиск объектов
			session.FindObjectsInit(attributes);

			// Ищем первый подходящий объект
			List<ObjectHandle> objects = session.FindObjects(1);

			// Заканчиваем поиск объектов
			session.FindObjectsFinal();

			// Если найдено более одного объекта - что-то не так
			if (objects.Count > 1)
				throw new Exception($"Количество объектов с метаданными: {objects.Count}");

			// Уничтожаем первый объект
			if (objects.Count == 1) session.DestroyObject(objects[0]);

			// Теперь сохраняем новые метаданные
			attributes.Add(new ObjectAttribute(CKA.CKA_VALUE, data));
			session.CreateObject(attributes);
		}

		/// <summary>
		/// Returns null when there is no session, no matching object, or an error.
		/// </summary>
		public byte[] LoadMetadata()
		{
			try
			{
				if (!ValidateSession())
					return null;

				// Метаданные - объект с данными, с лейблом gardelix-metadata 
				List<ObjectAttribute> attributes = new List<ObjectAttribute>()
				{
					new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_DATA),
					new ObjectAttribute(CKA.CKA_LABEL, "gardelix-metadata"),
					new ObjectAttribute(CKA.CKA_TOKEN, true)
				};

				// Поиск в начале // Начинаем поиск объектов
				session.FindObjectsInit(attributes);

				// Ищем первый подходящий объект
				List<ObjectHandle> objects = session.FindObjects(1);

				// Заканчиваем поиск объектов
				session.FindObjectsFinal();

				// Значения data нет, если объекта нет, или есть несколько объекта
				if (objects.Count != 1)
					return null;

				// Запрашиваем метаданные первого объекта
				List<CKA> data = new List<CKA>()
				{
					CKA.CKA_VALUE
				};
				var results = session.GetAttributeValue(objects[0], data);
				if (results.Count == 1)
					return results[0].GetValueAsByteArray();
				return null;
			} catch (Exception ex)
			{
				Shared.Log(ex);
				return null;
			}
		}

		/// <summary>
		/// Probes slot indices from 0 up to slotCount-1, skipping the ones in knownCerts, and
		/// returns the index with the DER value for each "active" certificate found. It returns
		/// null when the session is invalid, and it leaves hCertificate set to the last certificate
		/// found.
		/// </summary>
		public List<KeyValuePair<int, byte[]>> SearchForCertificates(int slotCount, List<int> knownCerts)
		{
			if (!ValidateSession()) { return null; }

			List<KeyValuePair<int, byte[]>> newCerts = new List<KeyValuePair<int, byte[]>>();
			for (int i = 0; i < slotCount; i++)
			{
				if (knownCerts.Contains(i))
					continue;

				// Пробуем загрузить сертификат в слоте
				var keyId = $"slot[{i}][active]";
				if (LoadCertificate(keyId))
				{
					// Загружаем сертификат
					List<CKA> data = new List<CKA>()
					{
						CKA.CKA_VALUE
					};
					var results = session.GetAttributeValue(hCertificate, data);
					byte[] bCert = null;
					foreach (var oa in results)
					{
						bCert = oa.GetValueAsByteArray();
						break; // есть только одна запись
					}
					if (bCert != null && bCert.Length > 0)
					{
						newCerts.Add(new KeyValuePair<int, byte[]>(i, bCert));
					}
				}
			}
			return newCerts;
		}

		/// <summary>
		/// Returns Base64 of the DER value, null with no session or an empty value, or the text
		/// "Exception: message" when the lookup fails. Callers cannot tell an error from data by
		/// type alone.
		/// </summary>
		public string GetCertificate(string strKeyId)
		{
			string value = null;
			if (session != null)
			{
				try
				{
					if (LoadCertificateOrFail(strKeyId))
					{
						// Загружаем сертификат
						List<CKA> data = new List<CKA>()
						{
							CKA.CKA_VALUE
						};
						var results = session.GetAttributeValue(hCertificate, data);
						byte[] bCert = null;
						foreach (var oa in results)
						{
							bCert = oa.GetValueAsByteArray();
							break; // есть только одна запись
						}
						if (bCert != null && bCert.Length > 0)
						{
							value = Convert.ToBase64String(bCert, Base64FormattingOptions.None);
						}
					}
				}
				catch (Exception ex)
				{
					value = $"Exception: {ex.Message}";
				}
			}
			return value;
		}

		public void ReleaseCertificate()
		{
			this.hCertificate = null;
		}

		public string GetPublicKey(string strKeyId)
		{
			string value = null;
			if (session != null)
			{
				try
				{
					if (LoadPublicKeyOrFail(strKeyId))
					{
						// Загружаем открытый ключ
						List<CKA> data = new List<CKA>()
						{
							CKA.CKA_VALUE
						};
						var results = session.GetAttributeValue(hPublicKey, data);
						byte[] bCert = null;
						foreach (var oa in results)
						{
							bCert = oa.GetValueAsByteArray();
							break; // есть только одна запись
						}
						if (bCert != null && bCert.Length > 0)
						{
							value = Convert.ToBase64String(bCert, Base64FormattingOptions.None);
						}
					}
				}
				catch (Exception ex)
				{
					value = $"Exception: {ex.Message}";
				}
			}
			return value;
		}

		public void ReleasePublicKey()
		{
			this.hPublicKey = null;
		}

		/// <summary>
		/// Reports only whether the key is extractable. Key material is never read.
		/// </summary>
		public string GetPrivateKey(string strKeyId)
		{
			string value = null;
			if (session != null)
			{
				try
				{
					if (LoadPrivateKeyOrFail(strKeyId))
					{
						List<CKA> data = new List<CKA>()
						{
							CKA.CKA_EXTRACTABLE
						};
						var results = session.GetAttributeValue(hPrivateKey, data);
						bool bExtractable = results[0].GetValueAsBool();
						value = bExtractable ? "извлекаемый" : "неизвлекаемый";
					}

				}
				catch (Exception ex)
				{
					value = $"Exception: {ex.Message}";
				}
			}
			return value;
		}

		public void ReleasePrivateKey()
		{
			this.hPrivateKey = null;
		}

		/// <summary>
		/// Ids are collected first and the search is finished before GetPrivateKey runs, because
		/// that call starts its own search and a session allows only one active search. Ids are
		/// decoded as UTF-8, and objects without an id are skipped.
		/// </summary>
		public Dictionary<string, string> ListPrivateKeys()
		{
			List<string> listKeys = new List<string>();

			List<ObjectAttribute> CertificateAttributes = new List<ObjectAttribute>()
			{
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
			};

			int fcount = 0;
			session.FindObjectsInit(CertificateAttributes);
			// Pulls one handle at a time until the token returns none.
			while (true)
			{
				List<ObjectHandle> objects = session.FindObjects(1);
				if (objects.Count <= 0)
					break;

				foreach (var oh in objects)
				{
					// Получаем идентификатор объекта
					List<CKA> data = new List<CKA>()
					{
						CKA.CKA_ID
					};
					var results = session.GetAttributeValue(oh, data);
					byte[] bId = null;
					foreach (var oa in results)
					{
						bId = oa.GetValueAsByteArray();
						break; // есть только одна запись
					}
					if (bId != null && bId.Length > 0)
					{
						var strKeyId = Encoding.UTF8.GetString(bId);
						listKeys.Add(strKeyId);
					}
					fcount += 1;
				}
			}
			session.FindObjectsFinal();

			var dictKeys = new Dictionary<string, string>();
			foreach(var strKeyId in listKeys)
			{
				// Dictionary.Add throws if two objects share the same id.
				dictKeys.Add(strKeyId, GetPrivateKey(strKeyId));
			}
			return dictKeys;
		}

		/// <summary>
		/// Follows the same pattern as ListPrivateKeys. The search must end before GetPublicKey
		/// starts another one, and duplicate ids throw.
		/// </summary>
		public Dictionary<string, string> ListPublicKeys()
		{
			List<string> listKeys = new List<string>();

			List<ObjectAttribute> CertificateAttributes = new List<ObjectAttribute>()
			{
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY)
			};

			int fcount = 0;
			session.FindObjectsInit(CertificateAttributes);
			while (true)
			{
				List<ObjectHandle> objects = session.FindObjects(1);
				if (objects.Count <= 0)
					break;

				foreach (var oh in objects)
				{
					// Получаем идентификатор объекта
					List<CKA> data = new List<CKA>()
					{
						CKA.CKA_ID
					};
					var results = session.GetAttributeValue(oh, data);
					byte[] bId = null;
					foreach (var oa in results)
					{
						bId = oa.GetValueAsByteArray();
						break; // есть только одна запись
					}
					if (bId != null && bId.Length > 0)
					{
						var strKeyId = Encoding.UTF8.GetString(bId);
						listKeys.Add(strKeyId);
					}
					fcount += 1;
				}
			}
			session.FindObjectsFinal();

			var dictKeys = new Dictionary<string, string>();
			foreach (var strKeyId in listKeys)
			{
				dictKeys.Add(strKeyId, GetPublicKey(strKeyId));
			}
			return dictKeys;
		}

		/// <summary>
		/// Follows the same pattern as ListPrivateKeys. Each value is Base64 DER, an "Exception:
		/// ..." text, or null.
		/// </summary>
		public Dictionary<string, string> ListCertificates()
		{
			List<string> listKeys = new List<string>();

			List<ObjectAttribute> CertificateAttributes = new List<ObjectAttribute>()
			{
				new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
			};

			session.FindObjectsInit(CertificateAttributes);
			int fcount = 0;
			while (true)
			{
				List<ObjectHandle> objects = session.FindObjects(1);
				if (objects.Count <= 0)
					break;

				foreach (var oh in objects)
				{
					// Получаем идентификатор объекта
					List<CKA> data = new List<CKA>()
					{
						CKA.CKA_ID
					};
					var results = session.GetAttributeValue(oh, data);
					byte[] bId = null;
					foreach (var oa in results)
					{
						bId = oa.GetValueAsByteArray();
						break; // есть только одна запись
					}
					if (bId != null && bId.Length > 0)
					{
						var strKeyId = Encoding.UTF8.GetString(bId);
						listKeys.Add(strKeyId);
					}
					fcount += 1;
				}
			}
			session.FindObjectsFinal();

			var dictKeys = new Dictionary<string, string>();
			foreach (var strKeyId in listKeys)
			{
				dictKeys.Add(strKeyId, GetCertificate(strKeyId));
			}
			return dictKeys;
		}
	}
}
