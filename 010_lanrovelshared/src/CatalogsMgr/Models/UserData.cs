/*
 * A catalog entry that ties data to a user uid, with a fluent builder. NewBuilder starts empty.
 * NewUpdater keeps only the existing Uid and copies name, description, thumbnail URL and user uid
 * back through the setters. Build checks only that Name is not blank. It returns the same instance
 * the builder holds, so later With calls still change it.
 */
using Newtonsoft.Json;
using System;
using lanrovel.shared.CatalogsMgr.Models;

namespace lanrovel.shared.CatalogsMgr.Models
{
    /// <summary>
    /// User data entity - extends CatalogEntry
    /// </summary>
    public class UserData : CatalogEntry
    {
        /// <summary>
        /// User UID this data belongs to
        /// </summary>
        [JsonProperty("user_uid", Order = 15)]
        public string UserUid { get; set; } = "";

        public static UserData.UserDataBuilder NewBuilder()
        {
            return new UserData.UserDataBuilder();
        }

        /// <summary>
        /// This throws if the source Name is blank, because WithName checks it. The other three
        /// copied values pass through unchecked.
        /// </summary>
        public static UserData.UserDataBuilder NewUpdater(UserData UserData)
        {
            var builder = new UserData.UserDataBuilder(UserData);
            builder.WithName(UserData.Name);
            builder.WithDescription(UserData.Description);
            builder.WithThumbnailUrl(UserData.ThumbnailUrl);
            builder.WithUserUid(UserData.UserUid);
            return builder;
        }

        public class UserDataBuilder : ICatalogEntryBuilder<UserData>
        {
            private readonly UserData _UserData;

            public UserDataBuilder()
            {
                _UserData = new UserData();
            }

            public UserDataBuilder(UserData existing)
            {
                // A new object is started with just the Uid, so fields that NewUpdater does not
                // copy revert to their defaults.
                _UserData = new UserData { Uid = existing.Uid };
            }

            public UserData.UserDataBuilder WithUid(string uid)
            {
                // Null throws here, but an empty string is accepted.
                _UserData.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
                return this;
            }


            public UserData.UserDataBuilder WithName(string name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    throw new ArgumentException("Name cannot be null or whitespace", nameof(name));
                _UserData.Name = name;
                return this;
            }

            public UserData.UserDataBuilder WithDescription(string description)
            {
                _UserData.Description = description;
                return this;
            }

            public UserData.UserDataBuilder WithThumbnailUrl(string thumbnailUrl)
            {
                _UserData.ThumbnailUrl = thumbnailUrl;
                return this;
            }

            public UserData.UserDataBuilder WithUserUid(string userUid)
            {
                _UserData.UserUid = userUid;
                return this;
            }

            /// <summary>
            /// UserUid is not required at build time; an entry built without WithUserUid keeps an
            /// empty string.
            /// </summary>
            public UserData Build()
            {
                if (string.IsNullOrWhiteSpace(_UserData.Name))
                    throw new InvalidOperationException("Name is required. Use WithName() to set it.");

                return _UserData;
            }
        }
    }
}
