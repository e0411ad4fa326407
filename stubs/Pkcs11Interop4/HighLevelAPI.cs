// Stand-in: the Pkcs11Interop 4.x high-level classes (Pkcs11, Slot, Session, ObjectAttribute,
// ObjectHandle, Mechanism) with the members the program calls, handing every call on to the
// served Pkcs11Interop 5.3.0. A module named "X.dll" is opened from "libX.so" beside the exe.
using System;
using System.Collections.Generic;
using System.IO;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            // Unlike Pkcs11Interop 4.x, which loads the path as given, this goes through
            // ModulePath, so a relative "X.dll" becomes libX.so beside the exe when that file
            // exists.
            library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, ModulePath(libraryPath), appType);
        }

        /// <summary>"X.dll" gives libX.so in the exe's folder when that file exists.</summary>
        public static string ModulePath(string libraryPath)
        {
            if (Path.IsPathRooted(libraryPath))
                return libraryPath;
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "lib" + Path.GetFileNameWithoutExtension(libraryPath) + ".so");
            return File.Exists(local) ? local : libraryPath;
        }

        public List<Slot> GetSlotList(SlotsType slotsType)
        {
            return library.GetSlotList(slotsType).ConvertAll(s => new Slot(s));
        }

        public void Dispose()
        {
            library.Dispose();
        }
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot)
        {
            this.slot = slot;
        }

        public ulong SlotId => slot.SlotId;
        public ISlotInfo GetSlotInfo() => slot.GetSlotInfo();
        public ITokenInfo GetTokenInfo() => slot.GetTokenInfo();
        public Session OpenSession(SessionType sessionType) => new Session(slot.OpenSession(sessionType));
    }

    public class Session : IDisposable
    {
        private readonly ISession session;

        internal Session(ISession session)
        {
            this.session = session;
        }

        public ulong SessionId => session.SessionId;
        public ISessionInfo GetSessionInfo() => session.GetSessionInfo();
        public void Login(CKU userType, byte[] pin) => session.Login(userType, pin);
        public void Logout() => session.Logout();
        public void SetPin(byte[] oldPin, byte[] newPin) => session.SetPin(oldPin, newPin);

        public void GenerateKeyPair(Mechanism mechanism, List<ObjectAttribute> publicKeyAttributes,
            List<ObjectAttribute> privateKeyAttributes, out ObjectHandle publicKeyHandle, out ObjectHandle privateKeyHandle)
        {
            session.GenerateKeyPair(mechanism.Inner, ObjectAttribute.Unwrap(publicKeyAttributes),
                ObjectAttribute.Unwrap(privateKeyAttributes), out IObjectHandle pub, out IObjectHandle priv);
            publicKeyHandle = new ObjectHandle(pub);
            privateKeyHandle = new ObjectHandle(priv);
        }

        public ObjectHandle CreateObject(List<ObjectAttribute> attributes)
        {
            return new ObjectHandle(session.CreateObject(ObjectAttribute.Unwrap(attributes)));
        }

        public void DestroyObject(ObjectHandle objectHandle) => session.DestroyObject(objectHandle.Inner);
        public void FindObjectsInit(List<ObjectAttribute> attributes) => session.FindObjectsInit(ObjectAttribute.Unwrap(attributes));
        public List<ObjectHandle> FindObjects(int objectCount) => session.FindObjects(objectCount).ConvertAll(h => new ObjectHandle(h));
        public void FindObjectsFinal() => session.FindObjectsFinal();

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<CKA> attributes)
        {
            return session.GetAttributeValue(objectHandle.Inner, attributes).ConvertAll(a => new ObjectAttribute(a));
        }

        public void SetAttributeValue(ObjectHandle objectHandle, List<ObjectAttribute> attributes)
        {
            session.SetAttributeValue(objectHandle.Inner, ObjectAttribute.Unwrap(attributes));
        }

        public void Dispose() => session.Dispose();
    }

    public class ObjectHandle
    {
        internal readonly IObjectHandle Inner;

        internal ObjectHandle(IObjectHandle inner)
        {
            Inner = inner;
        }

        public ulong ObjectId => Inner.ObjectId;
    }

    public class Mechanism
    {
        internal readonly IMechanism Inner;

        public Mechanism(CKM type)
        {
            Inner = Pkcs11.Factories.MechanismFactory.Create(type);
        }
    }

    public class ObjectAttribute
    {
        private readonly IObjectAttribute inner;

        internal ObjectAttribute(IObjectAttribute inner)
        {
            this.inner = inner;
        }

        public ObjectAttribute(CKA type, bool value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }
        public ObjectAttribute(CKA type, string value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }
        public ObjectAttribute(CKA type, byte[] value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }
        public ObjectAttribute(CKA type, CKO value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }
        public ObjectAttribute(CKA type, CKC value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }
        public ObjectAttribute(CKA type, CKK value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public byte[] GetValueAsByteArray() => inner.GetValueAsByteArray();
        public bool GetValueAsBool() => inner.GetValueAsBool();

        internal static List<IObjectAttribute> Unwrap(List<ObjectAttribute> attributes)
        {
            return attributes.ConvertAll(a => a.inner);
        }
    }
}
