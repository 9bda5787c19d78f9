// Stand-in for the Kii Cloud SDK's KiiUser (sign-up, log-in, fields, phone, password) and its builders, kept in the in-process store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace KiiCorp.Cloud.Storage
{
	public interface KiiSubject { }

	public class KiiUser : KiiBaseObject, KiiSubject
	{
		public enum NotificationMethod { EMAIL }

		static readonly string[] Secret = { "password", "token", "phoneCode", "resetPin" };
		static KiiUser current;
		static string token;
		string id;

		KiiUser(string id) { this.id = id; }

		public static KiiUser CurrentUser { get { return current; } }
		public static string AccessToken { get { return current == null ? null : token; } }

		public string ID { get { return id; } }
		public string Username { get { return Text("loginName"); } }
		public string Email { get { return Text("emailAddress"); } }
		public string Phone { get { return Text("phoneNumber"); } }
		public string Displayname { get { return Text("displayName"); } }
		public bool PhoneVerified { get { return data["phoneNumberVerified"] != null && (bool)data["phoneNumberVerified"]; } }

		string Text(string key) { return data[key] == null ? null : KiiStore.Str(data[key]); }

		static JsonObject Record(string id) { return KiiStore.Record(KiiStore.Section("users"), id, "USER_NOT_FOUND"); }

		static KiiUser Load(string id)
		{
			KiiUser u = new KiiUser(id);
			u.Fill();
			return u;
		}

		// The server keeps the day of the user's last login (or sign-up) in the user's "last_login" field.
		static KiiUser LoggedIn(string id)
		{
			Record(id)["last_login"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
			KiiStore.Save();
			return Load(id);
		}

		void Fill()
		{
			Fill(Record(id));
			foreach (string k in Secret) data.Remove(k);
		}

		static string FindId(string field, string value)
		{
			foreach (var p in KiiStore.Section("users"))
				if (value != null && p.Value[field] != null && KiiStore.Str(p.Value[field]) == value) return p.Key;
			return null;
		}

		static string FindIdentifier(string identifier)
		{
			return FindId("loginName", identifier) ?? FindId("emailAddress", identifier) ?? FindId("phoneNumber", identifier);
		}

		static KiiUser Current()
		{
			if (current == null) throw new UnauthorizedException("not logged in");
			return current;
		}

		static void SendPhoneCode(JsonObject rec)
		{
			// The four-digit code (1000 to 9999) is never sent as a real SMS in this stub;
			// KiiStore.Send adds it to the store's "mail" list and logs it, whereas the Kii server
			// texts it to the phone.
			string code = new Random().Next(1000, 10000).ToString();
			rec["phoneCode"] = code;
			KiiStore.Send("SMS", KiiStore.Str(rec["phoneNumber"]), "code " + code);
		}

		public static bool IsValidUserName(string name) { return name != null && Regex.IsMatch(name, @"^[a-zA-Z0-9._-]{3,64}$"); }
		public static bool IsValidEmail(string email) { return email != null && Regex.IsMatch(email, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$"); }
		public static bool IsValidPassword(string pass) { return pass != null && Regex.IsMatch(pass, @"^[\u0020-\u007e]{4,50}$"); }
		public static bool IsValidGlobalPhone(string phone) { return phone != null && Regex.IsMatch(phone, @"^\+[0-9]{5,20}$"); }

		public class Builder
		{
			internal KiiUser user = new KiiUser(null);

			public Builder SetEmail(string email) { user.data["emailAddress"] = email; return this; }
			public Builder SetGlobalPhone(string phone) { user.data["phoneNumber"] = phone; return this; }
			public KiiUser Build() { return user; }
		}

		public static Builder BuilderWithName(string name) { Builder b = new Builder(); b.user.data["loginName"] = name; return b; }
		public static Builder BuilderWithEmail(string email) { return new Builder().SetEmail(email); }

		public void Register(string password, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				string name = Username, email = Email, phone = Phone;
				if ((name != null && !IsValidUserName(name)) || (email != null && !IsValidEmail(email)) || (phone != null && !IsValidGlobalPhone(phone)) || !IsValidPassword(password))
					throw new BadRequestException("INVALID_INPUT_DATA");
				if (FindId("loginName", name) != null || FindId("emailAddress", email) != null || FindId("phoneNumber", phone) != null)
					throw new ConflictException("USER_ALREADY_EXISTS");
				id = KiiStore.NewId();
				JsonObject rec = (JsonObject)data.DeepClone();
				rec["userID"] = id;
				rec["password"] = password;
				rec["token"] = KiiStore.NewId();
				rec["_created"] = KiiStore.Now();
				rec["last_login"] = DateTime.UtcNow.ToString("yyyy-MM-dd");
				if (phone != null) { rec["phoneNumberVerified"] = false; SendPhoneCode(rec); }
				KiiStore.Section("users")[id] = rec;
				KiiStore.Save();
				Fill();
				current = this;
				token = KiiStore.Str(rec["token"]);
				return this;
			}, (u, e) => callback(this, e));
		}

		public static void LogIn(string identifier, string password, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				string id = FindIdentifier(identifier);
				if (id == null || KiiStore.Str(Record(id)["password"]) != password) throw new BadRequestException("invalid_grant");
				current = LoggedIn(id);
				token = KiiStore.Str(Record(id)["token"]);
				return current;
			}, (u, e) => callback(u, e));
		}

		public static void LoginWithToken(string accessToken, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				string id = FindId("token", accessToken);
				if (id == null) throw new UnauthorizedException("invalid_token");
				current = LoggedIn(id);
				token = accessToken;
				return current;
			}, (u, e) => callback(u, e));
		}

		public static void ChangePassword(string newPassword, string oldPassword, KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record(Current().id);
				if (KiiStore.Str(rec["password"]) != oldPassword || !IsValidPassword(newPassword)) throw new BadRequestException("INVALID_PASSWORD");
				rec["password"] = newPassword;
				KiiStore.Save();
			}, e => callback(e));
		}

		public static void ResetPassword(string identifier, NotificationMethod method, KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				string id = FindIdentifier(identifier);
				JsonObject rec = Record(id);
				string pin = new Random().Next(100000, 1000000).ToString();
				rec["resetPin"] = pin;
				// The reset code is never e-mailed in this stub; it is added to the store's "mail"
				// list, where the caller can read it, unlike the Kii server, which sends a real
				// mail.
				KiiStore.Send("MAIL", KiiStore.Str(rec["emailAddress"]), "reset your password with code " + pin);
				KiiStore.Save();
			}, e => callback(e));
		}

		public static void CompleteResetPassword(string identifier, string pinCode, string newPassword, KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record(FindIdentifier(identifier));
				if (rec["resetPin"] == null || KiiStore.Str(rec["resetPin"]) != pinCode || !IsValidPassword(newPassword)) throw new BadRequestException("INVALID_PIN");
				rec["password"] = newPassword;
				rec.Remove("resetPin");
				KiiStore.Save();
			}, e => callback(e));
		}

		public static void ChangePhone(string newPhoneNumber, KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				KiiUser u = Current();
				if (!IsValidGlobalPhone(newPhoneNumber)) throw new BadRequestException("INVALID_PHONE");
				string other = FindId("phoneNumber", newPhoneNumber);
				if (other != null && other != u.id) throw new ConflictException("PHONE_ALREADY_EXISTS");
				JsonObject rec = Record(u.id);
				rec["phoneNumber"] = newPhoneNumber;
				rec["phoneNumberVerified"] = false;
				SendPhoneCode(rec);
				KiiStore.Save();
				u.Fill();
			}, e => callback(e));
		}

		public static void RequestResendPhoneVerificationCode(KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record(Current().id);
				if (rec["phoneNumber"] == null) throw new BadRequestException("NO_PHONE");
				SendPhoneCode(rec);
				KiiStore.Save();
			}, e => callback(e));
		}

		public void VerifyPhone(string code, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record(id);
				if (rec["phoneCode"] == null || KiiStore.Str(rec["phoneCode"]) != code) throw new BadRequestException("INVALID_VERIFICATION_CODE");
				rec["phoneNumberVerified"] = true;
				rec.Remove("phoneCode");
				KiiStore.Save();
				Fill();
				return this;
			}, (u, e) => callback(this, e));
		}

		public static KiiUser UserWithID(string id) { return new KiiUser(id); }

		public static KiiUser CreateByUri(Uri uri) { return new KiiUser(uri.ToString().Split('/').Last()); }

		static void Find(string field, string value, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				string id = FindId(field, value);
				if (id == null) throw new NotFoundException("USER_NOT_FOUND " + value);
				return Load(id);
			}, (u, e) => callback(u, e));
		}

		public static void FindUserByUserName(string username, KiiUserCallback callback) { Find("loginName", username, callback); }
		public static void FindUserByEmail(string email, KiiUserCallback callback) { Find("emailAddress", email, callback); }
		public static void FindUserByPhone(string phone, KiiUserCallback callback) { Find("phoneNumber", phone, callback); }

		/// <summary>
		/// This stub re-reads the record straight from the store and never goes through
		/// KiiStore.Run, so it cannot fail with NetworkException even when RequestsLeft is 0,
		/// unlike the Kii SDK's blocking Refresh, which makes a server request that can fail.
		/// </summary>
		public void Refresh() { Fill(); }

		public void Refresh(KiiUserCallback callback) { KiiStore.Run(() => { Fill(); return this; }, (u, e) => callback(this, e)); }

		public void Update(IdentityData identity, UserFields fields, KiiUserCallback callback)
		{
			KiiStore.Run(() =>
			{
				JsonObject rec = Record(id);
				if (identity != null)
				{
					foreach (var p in identity.data)
					{
						string other = FindId(p.Key, KiiStore.Str(p.Value));
						if (other != null && other != id) throw new ConflictException("USER_ALREADY_EXISTS");
					}
					foreach (var p in identity.data) if (p.Value != null) rec[p.Key] = p.Value.DeepClone();
				}
				if (fields != null) fields.ApplyTo(rec);
				ApplyTo(rec);
				KiiStore.Save();
				Fill();
				return this;
			}, (u, e) => callback(this, e));
		}

		public void Delete(KiiCallback callback)
		{
			KiiStore.Run(() =>
			{
				Record(id);
				KiiStore.Section("users").Remove(id);
				foreach (var g in KiiStore.Section("groups")) KiiStore.RemoveValue(g.Value["members"].AsArray(), id);
				KiiStore.Save();
				if (current != null && current.id == id) { current = null; token = null; }
			}, e => callback(e));
		}

		public void MemberOfGroups(KiiGroupListCallback callback) { KiiStore.Run<IList<KiiGroup>>(() => KiiGroup.Where(g => g["members"].AsArray().Any(n => KiiStore.Str(n) == id)), (l, e) => callback(l, e)); }

		public void OwnerOfGroups(KiiGroupListCallback callback) { KiiStore.Run<IList<KiiGroup>>(() => KiiGroup.Where(g => KiiStore.Str(g["owner"]) == id), (l, e) => callback(l, e)); }

		public KiiBucket Bucket(string name) { return new KiiBucket("users/" + id + "/buckets/" + name, name); }

		public KiiTopic Topic(string name) { return new KiiTopic("users/" + id + "/topics/" + name, name); }

		public void ListTopics(KiiGenericsCallback<KiiListResult<KiiTopic>> callback) { KiiTopic.List("users/" + id + "/", callback); }

		public KiiPushSubscription PushSubscription { get { return new KiiPushSubscription(id); } }

		public static KiiPushInstallation PushInstallation(bool development) { return new KiiPushInstallation(Current().id, development); }
	}

	// The user fields an Update writes: display name, country and custom fields, and the custom fields it removes.
	public class UserFields : KiiBaseObject
	{
		public string Displayname { set { this["displayName"] = value; } }
		public string Country { set { this["country"] = value; } }

		public void RemoveFromServer(string key) { Remove(key); }
	}

	// The identity an Update changes: login name, e-mail, phone.
	public class IdentityData
	{
		internal JsonObject data = new JsonObject();

		public class Builder
		{
			IdentityData d = new IdentityData();

			public static Builder CreateWithName(string name) { Builder b = new Builder(); b.d.data["loginName"] = name; return b; }
			public Builder WithEmail(string email) { d.data["emailAddress"] = email; return this; }
			public Builder WithPhone(string phone) { d.data["phoneNumber"] = phone; return this; }
			public IdentityData Build() { return d; }
		}
	}
}
