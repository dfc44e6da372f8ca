/*
 * Binds the submissionDemo section of the application config to typed classes through
 * System.Configuration. The section holds a vrepwsChannels collection of channel elements keyed by
 * name, and a submissionTypes collection of submission elements keyed by memberName. The static
 * Configuration property asks ConfigurationManager for the section on each call, and each
 * collection builds its elements through CreateNewElement while the section is parsed.
 */
using System.Configuration;

namespace Solvodex.Configuration
{
    /// <summary>
    /// The "submissionDemo" section of the program's config file: the gateway channels and the
    /// submission types.
    /// </summary>
    public class SubmissionDemoConfiguration : ConfigurationSection
    {
        public static SubmissionDemoConfiguration Configuration
        {
            // GetSection gives null when the config file has no submissionDemo section, and the
            // cast then gives null as well, so callers meet the absence only when they dereference
            // the result.
            get { return (SubmissionDemoConfiguration)ConfigurationManager.GetSection("submissionDemo"); }
        }

        [ConfigurationProperty("vrepwsChannels")]
        public ChannelElementCollection VREPWSChannels
        {
            get { return (ChannelElementCollection)this["vrepwsChannels"]; }
        }

        [ConfigurationProperty("submissionTypes")]
        public SubmissionElementCollection SubmissionTypes
        {
            get { return (SubmissionElementCollection)this["submissionTypes"]; }
        }
    }

    public class ChannelElement : ConfigurationElement
    {
        /// <summary>
        /// As the collection key, name must be unique within vrepwsChannels, and a duplicate makes
        /// the section fail to load.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        /// <summary>
        /// Send and open timeout of the channel, in minutes.
        /// </summary>
        [ConfigurationProperty("timeout", DefaultValue = 1)]
        public int Timeout
        {
            // A channel element without a timeout attribute returns the DefaultValue of 1 minute.
            get { return (int)this["timeout"]; }
        }
    }

    public class SubmissionElement : ConfigurationElement
    {
        /// <summary>
        /// memberName is the key of submissionTypes, so each must be unique there.
        /// </summary>
        [ConfigurationProperty("memberName", IsKey = true, IsRequired = true)]
        public string MemberName
        {
            get { return (string)this["memberName"]; }
        }

        /// <summary>
        /// The gateway's transaction class of this submission type.
        /// </summary>
        [ConfigurationProperty("className", IsRequired = true)]
        public string ClassName
        {
            get { return (string)this["className"]; }
        }
    }

    /// <summary>
    /// AddItemName makes &lt;channel&gt; the tag that adds an item to this collection.
    /// </summary>
    [ConfigurationCollection(typeof(ChannelElement), AddItemName = "channel")]
    public class ChannelElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Only the channel collection has a positional indexer; SubmissionElementCollection has
        /// none.
        /// </summary>
        public ChannelElement this[int index]
        {
            get { return (ChannelElement)BaseGet(index); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ChannelElement();
        }

        /// <summary>
        /// The key returned here is what duplicate detection compares.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ChannelElement)element).Name;
        }
    }

    [ConfigurationCollection(typeof(SubmissionElement), AddItemName = "submission")]
    public class SubmissionElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new SubmissionElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((SubmissionElement)element).MemberName;
        }
    }
}
