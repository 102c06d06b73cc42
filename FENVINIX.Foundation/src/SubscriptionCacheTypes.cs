namespace FENVINIX.Foundation;

using System;
using System.Collections.Generic;
using System.Text.Json;

using System.Text.Json.Nodes;

/// <summary>
/// Provides a collection of type definitions related to subscription caching, including
/// entities, subscriptions, asset paths, and subscription results.
/// </summary>
/// <remarks>This class is intended to encapsulate various record types used for managing and tracking
/// subscriptions and related asset information. All members are public and nested within the class.</remarks>
public class SubscriptionCacheTypes
{
    public SubscriptionCacheTypes()
    {
    }

    /// <summary>
    /// Represents a base record identified by a key; its string form and hash code are taken from the key.
    /// </summary>
    public record EntityBase(string Key)
    {
        /// <summary>
        /// Returning the bare key makes log lines and string interpolation show just the cache key
        /// instead of the default record dump of every member.
        /// </summary>
        public override string ToString()
        {
            return Key;
        }

        /// <summary>
        /// Only Key feeds the hash, but the compiler-generated Equals still compares every
        /// positional member, so equal records always share a hash while equal keys alone do not
        /// make records equal.
        /// </summary>
        public override int GetHashCode()
        {
            // Key must not be null: a null key throws here, and ToString would return null.
            return Key.GetHashCode();
        }
    }

    /// <summary>
    /// Represents an asset located at a specific path, identified by a unique key.
    /// </summary>
    /// <remarks>Inherits from <see cref="EntityBase"/> to support unique key functionality.</remarks>
    /// <param name="Key">The unique identifier for the asset path entry.</param>
    /// <param name="Asset">The name or asset associated with the specified path.</param>
    /// <param name="Path">The file system or logical path of the asset.</param>
    public record AssetPath(string Key, string Asset, string Path) : EntityBase(Key)
    {
        /// <summary>
        /// A derived record gets a generated ToString again unless it overrides it, so this
        /// forwards to the key-only form of EntityBase.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Derived records also regenerate GetHashCode, so without this forward the hash would mix
        /// in Asset and Path and stop following the key-only rule of EntityBase.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Represents an asset path and format combination, associating a cache key with an asset name, path,
    /// and format.
    /// </summary>
    /// <param name="Key">The unique key used to identify this asset path and format entry in the cache.</param>
    /// <param name="Asset">The name of the asset.</param>
    /// <param name="Path">The path of the asset.</param>
    /// <param name="Format">The format of the asset.</param>
    public record AssetPathFormat(string Key, string Asset, string Path, string Format) : EntityBase(Key)
    {
        public JsonObject ToPathFormatJson()
        {
            // Only path and format are written, under underscore-prefixed names; Key and Asset are
            // left out of the JSON.
            return new JsonObject { { "_path", Path }, { "_format", Format } };
        }

        /// <summary>
        /// An empty sequence gives an empty array, and the order of the input is kept.
        /// </summary>
        public static JsonArray ToPathFormatJsonArray(IEnumerable<AssetPathFormat> assetPathFormats)
        {
            JsonArray array = [];

            foreach (AssetPathFormat pathFormat in assetPathFormats)
            {
                array.Add(pathFormat.ToPathFormatJson());
            }

            return array;
        }

        /// <summary>
        /// Forwards to the key-only form, since the derived record would otherwise regenerate
        /// ToString with all four members.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Keeps hashing on Key alone; Equals still compares Asset, Path and Format as well.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Represents a subscription that links a subscriber to an asset with specified publish and attribute
    /// notification handlers.
    /// </summary>
    /// <remarks>A subscription associates a subscriber with an asset path and format and carries the actions
    /// to be invoked when the asset is published or when its attributes change.</remarks>
    /// <param name="Key">The unique identifier for this subscription instance.</param>
    /// <param name="Subscriber">The name or identifier of the entity subscribing to the asset.</param>
    /// <param name="AssetPathFormat">The asset, path and format being subscribed to.</param>
    /// <param name="PublishNotify">A delegate that is invoked when the asset is published, providing a JSON representation of the publish event.</param>
    /// <param name="AttributeNotify">A delegate that is invoked when an asset attribute changes, providing the attribute name and its value
    /// as a JSON element.</param>
    public record Subscription(string Key, string Subscriber, AssetPathFormat AssetPathFormat, Action<JsonElement> PublishNotify, Action<string, JsonElement> AttributeNotify) : EntityBase(Key)
    {
        /// <summary>
        /// These pass-throughs let a subscription be read as if it were its asset path and format,
        /// and they throw if AssetPathFormat is null.
        /// </summary>
        public string Asset => AssetPathFormat.Asset;
        public string Path => AssetPathFormat.Path;
        public string Format => AssetPathFormat.Format;

        /// <summary>
        /// Writes the same "_path"/"_format" shape as AssetPathFormat, so either list can be sent
        /// to the same consumer.
        /// </summary>
        public JsonObject ToPathFormatJson()
        {
            return new JsonObject { { "_path", Path }, { "_format", Format } };
        }

        public static JsonArray ToPathFormatJsonArray(IEnumerable<Subscription> subscriptions)
        {
            JsonArray array = [];

            foreach (Subscription subscription in subscriptions)
            {
                array.Add(subscription.ToPathFormatJson());
            }

            return array;
        }

        /// <summary>
        /// Forwards to the key-only form; the delegate members would make a generated dump of
        /// little use in logs.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Hash on Key only; equality still compares the PublishNotify and AttributeNotify
        /// delegates by value.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Represents the result of a subscription operation, including information about the subscription and the
    /// outcome of the operation.
    /// </summary>
    /// <param name="Subscription">The subscription object associated with this result.</param>
    /// <param name="Result">The result of the operation performed on the subscription.</param>
    public record SubscriptionResult(Subscription Subscription, Result Result)
    {
        public override string ToString()
        {
            // A null Subscription gives empty fields but keeps every separator, for example
            // "Unknown|||", so the field positions stay fixed.
            return $"{Result}|{Subscription?.Asset}|{Subscription?.Path}|{Subscription?.Format}";
        }
    }

    /// <summary>
    /// Represents a collection of asset paths grouped by asset and format.
    /// </summary>
    /// <remarks>Inherits from <see cref="EntityBase"/> to support unique key identification.</remarks>
    /// <param name="Key">The unique identifier for this asset paths entry.</param>
    /// <param name="Asset">The name of the asset associated with the grouped paths.</param>
    /// <param name="Format">The format shared by the grouped paths.</param>
    public record AssetFormatPaths(string Key, string Asset, string Format) : EntityBase(Key)
    {
        /// <summary>
        /// Gets the collection of asset path formats associated with the current asset.
        /// </summary>
        public List<AssetPathFormat> Paths { get; } = [];

        /// <summary>
        /// Forwards to the key-only form; the Paths list is not part of the text.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Hashing on Key alone stays stable while Paths is changed, because a get-only list is
        /// compared by reference and never hashed by its contents.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Represents a poll operation that associates asset formats and their corresponding paths.
    /// </summary>
    /// <param name="Key">The unique identifier for the poll.</param>
    /// <param name="AssetFormatPaths">The asset format paths included in the poll.</param>
    public record Poll(string Key, AssetFormatPaths AssetFormatPaths) : EntityBase(Key)
    {
        /// <summary>
        /// Gets the collection of asset path formats subscribed for this poll.
        /// </summary>
        public List<AssetPathFormat> SubscribedPaths { get; } = [];

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Stable while SubscribedPaths is changed, for the same reason as AssetFormatPaths.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Represents the result of a subscription operation, including the subscription details, the result status, and
    /// information about any added or removed polls.
    /// </summary>
    /// <param name="Subscription">The subscription associated with this result.</param>
    /// <param name="Result">The result of the subscription operation.</param>
    /// <param name="Added">The poll that was added, or null if none was added during the operation.</param>
    /// <param name="Removed">The key of the entry that was removed, or null if none was removed.</param>
    public record SubscriptionResultPoll(Subscription Subscription, Result Result, Poll Added, string Removed)
    {
        public override string ToString()
        {
            // Six fields separated by "|"; a null Added or Removed leaves its field empty, for
            // example "Asset|a|p|f||".
            return $"{Result}|{Subscription?.Asset}|{Subscription?.Path}|{Subscription?.Format}|{Added?.Key}|{Removed}";
        }

        /// <summary>
        /// Gives the same four fields as SubscriptionResult.ToString, leaving out the poll fields.
        /// </summary>
        public string ToShortString()
        {
            return $"{Result}|{Subscription?.Asset}|{Subscription?.Path}|{Subscription?.Format}";
        }
    }

    /// <summary>
    /// Provides constant values representing standard attribute names used within the subscription cache context.
    /// </summary>
    public static class Attribute
    {
        /// <summary>
        /// Attribute name used to specify a disconnected client connection.
        /// </summary>
        public const string Disconnected = "Disconnected";
    }

    /// <summary>
    /// Represents the possible outcomes of a publish, attribute or subscription update including partial success.
    /// </summary>
    public enum Result
    {
        /// <summary>The result is not known.</summary>
        Unknown,
        /// <summary>The result was a duplicate published asset.</summary>
        Duplicate,
        /// <summary>The result contained a subscriber for publishing.</summary>
        Subscriber,
        /// <summary>The result contained an asset for publishing, or a subscription entry.</summary>
        Asset,
        /// <summary>The result contained both a subscriber and an asset entry.</summary>
        SubscriberAndAsset
    }
}
