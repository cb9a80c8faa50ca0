/*
 * Stores the user's login session, role and avatar in one LoginData.json file at the root of the
 * persistence path, saved as Base64 text of CryptoHelper-encrypted bytes unless encryption is
 * turned off. Each setter builds a new LoginPersistenceData from the current data with one field
 * replaced, merges it into data through UpdateFromLocalFile, and saves the whole file. Loading
 * accepts either the encrypted form or plain JSON and copies the result into the existing objects,
 * so references to userSession stay valid.
 */
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using Newtonsoft.Json;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI;
using StudioRuntimes.Utilities;
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Login.Persistence
{
    public class LoginPersistence : LocalDataPersistenceBase<LoginPersistenceData>, ILoginPersistence
    {
        const string LOGIN_DATA_FILE_NAME = "LoginData.json";
        private readonly bool _encrypt;

        public UserSession userSession { get { return data.userSession; } }
        public byte[] userAvatar { get { return data.userAvatar; } }

        /// <summary>
        /// encrypt only affects saving; loading accepts both forms.
        /// </summary>
        public LoginPersistence(string persistencePath, bool encrypt = true)
            : base(persistencePath, s_loginSerializer)
        {
            _encrypt = encrypt;
        }

        public Task LoadUserSession()
        {
            return LoadDataImpl(GetFullDataPath(null),progress:null);
        }

        public Task SaveUserSession(UserSession userSession)
        {
            UpdateFromLocalFile(new LoginPersistenceData { userSession = userSession, UserRole = data.UserRole, userAvatar = data.userAvatar });
            return SaveData(null);
        }

        public Task SaveUserAvatar(byte[] buffer)
        {
            UpdateFromLocalFile(new LoginPersistenceData { userSession = data.userSession, UserRole = data.UserRole, userAvatar = buffer });
            return SaveData(null);
        }

        public Task SetUserRole(RmpUserRole userRole)
        {
            UpdateFromLocalFile(new LoginPersistenceData { userSession = data.userSession, UserRole = userRole, userAvatar = data.userAvatar });
            return SaveData(null);
        }

        public Task DeleteUserSession()
        {
            UpdateFromLocalFile(new LoginPersistenceData());
            // Clears the in-memory data first, then deletes the file. Nothing is written.
            IOHelper.DeleteFile(GetFullDataPath(null));
            return Task.CompletedTask;
        }

        protected override string GetDataFileName() => LOGIN_DATA_FILE_NAME;

        /// <summary>
        /// Copies each session field into the existing data.userSession rather than replacing the
        /// object, so anything holding that reference sees the new values. Role and avatar are
        /// replaced outright.
        /// </summary>
        protected override void UpdateFromLocalFile(LoginPersistenceData loginPersistenceData)
        {
            UserSession updatedUserSession = loginPersistenceData.userSession;
            data.userSession.userId = updatedUserSession.userId;
            data.userSession.email = updatedUserSession.email;
            data.userSession.analyticsConsent = updatedUserSession.analyticsConsent;
            data.userSession.accessToken = updatedUserSession.accessToken;
            data.userSession.refreshToken = updatedUserSession.refreshToken;
            data.userSession.expirationTime = updatedUserSession.expirationTime;
            data.userSession.familyName = updatedUserSession.familyName;
            data.userSession.givenName = updatedUserSession.givenName;
            data.userSession.idToken = updatedUserSession.idToken;
            data.userSession.refreshExpirationTime = updatedUserSession.refreshExpirationTime;
            data.userSession.storedTeamId = updatedUserSession.storedTeamId;

            data.UserRole = loginPersistenceData.UserRole;

            data.userAvatar = loginPersistenceData.userAvatar;
        }


        /// <summary>
        /// Static initializers run before any constructor, so this serializer is ready when the
        /// constructor passes it to the base.
        /// </summary>
        static readonly IDataSerializer s_loginSerializer = new JsonDataSerializer(Formatting.Indented, true);
        public override async Task<LoginPersistenceData> LoadData(TeamId teamId, IProgress<float> progress = null)
        {
            return await LoadDataImpl(GetFullDataPath(teamId?.Value), progress);
        }

        public override async Task SaveData(TeamId teamId)
        {
            var fileData = dataSerializer.Serialize(data);
            // Encrypted bytes are stored as ASCII Base64 text. With _encrypt false, the serialized
            // bytes are written as they are.
            var encryptedData = _encrypt ? 
                    System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(CryptoHelper.Encrypt(fileData))) 
                    : fileData;
            await IOHelper.WriteToFileAsync(GetFullDataPath(teamId?.Value), encryptedData);
        }

        private async Task<LoginPersistenceData> LoadDataImpl(string dataPath, IProgress<float> progress = null)
        {
            // A missing file returns the current data instead of null.
            if (!IOHelper.FileExists(dataPath))
                return data;

            var encryptedBytes = await IOHelper.ReadFileBytesAsync(dataPath);

            // The data is either encrypted with Base64 encoding, or not encrypted
            // (may still be present after app update)
            byte[] fileData;
            try
            {
                // Plain JSON is not valid Base64, because braces and quotes fall outside its
                // alphabet. It throws here, and the catch then uses the raw bytes. A decryption
                // failure takes the same path.
                fileData = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(encryptedBytes));
                fileData = CryptoHelper.Decrypt(fileData);
            }
            catch
            {
                fileData = encryptedBytes;
            }
            LoginPersistenceData loginPersistenceDataFile = dataSerializer.Deserialize<LoginPersistenceData>(fileData);
            UpdateFromLocalFile(loginPersistenceDataFile);
            return data;
        }
    }
}
