/*
 * Defines the shapes that Newtonsoft.Json fills from the service's JSON replies: a program list
 * with metadata, a comment list with metadata, and the reply to adding a comment. JsonProperty
 * attributes tie each property to its JSON key, so renaming a C# property does not change the
 * expected format. Keys absent from the JSON leave strings and objects null and ints zero.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WinArchive
{
    /// <summary>
    /// CategoryPage compares Status with the literal "success" and hands Data on for grouping. Data
    /// stays null when the key is missing.
    /// </summary>
    public sealed class ApiResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("data")]
        public List<AppData> Data { get; set; }

        [JsonProperty("metadata")]
        public Metadata Metadata { get; set; }
    }

    /// <summary>
    /// One program entry. Several entries can sit under one grid tile, and the first of them is
    /// passed to AppPage on click.
    /// </summary>
    public sealed class AppData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("banner")]
        public string Banner { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("os_name")]
        public string OsName { get; set; }

        [JsonProperty("download_link")]
        public string DownloadLink { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("publisher")]
        public string Publisher { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        /// <summary>
        /// This is a nested object, not an array: it has three fixed slots, and each one is null
        /// when its key is absent.
        /// </summary>
        [JsonProperty("screenshots")]
        public Screenshots Screenshots { get; set; }

        [JsonProperty("certificate")]
        public string Certificate { get; set; }

        [JsonProperty("alert")]
        public string Alert { get; set; }
    }

    public sealed class Screenshots
    {
        [JsonProperty("screenshot1")]
        public string Screenshot1 { get; set; }

        [JsonProperty("screenshot2")]
        public string Screenshot2 { get; set; }

        [JsonProperty("screenshot3")]
        public string Screenshot3 { get; set; }
    }

    public sealed class Metadata
    {
        /// <summary>
        /// A JSON null here makes deserialization throw, because int is not nullable.
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
    }

    public sealed class CommentResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("data")]
        public List<Comment> Data { get; set; }

        [JsonProperty("metadata")]
        public CommentMetadata Metadata { get; set; }
    }

    public sealed class Comment
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Reads the same JSON key as CommentMetadata.ProgramId.
        /// </summary>
        [JsonProperty("programmid")]
        public string ProgramId { get; set; }

        [JsonProperty("userid")]
        public string UserId { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("usericon")]
        public string UserIcon { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>
        /// The value must be a JSON number or a numeric string. Any other text fails
        /// deserialization of the whole reply.
        /// </summary>
        [JsonProperty("stars_count")]
        public int StarsCount { get; set; }

        /// <summary>
        /// Dates here and in CreatedAt and Timestamp are kept as raw strings, and no parsing
        /// happens during deserialization.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }
    }

    public sealed class CommentMetadata
    {
        [JsonProperty("total")]
        public int Total { get; set; }

        [JsonProperty("programmid")]
        public string ProgramId { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
    }


    /// <summary>
    /// Unlike CommentResponse, data here is a single Comment object rather than a list. A JSON
    /// array in that key would fail to deserialize.
    /// </summary>
    public sealed class AddCommentResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("data")]
        public Comment Data { get; set; }
    }
}
