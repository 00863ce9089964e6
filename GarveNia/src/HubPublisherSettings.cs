/*
 * Stores the folder paths used for publishing. Folder and SetFolder map a kind string and an
 * expansion to one property, with "tbc" choosing the separate TBC fields. Copy is a memberwise
 * copy, and because every member is a string or bool the copy can be changed without affecting the
 * original.
 */
using System;

namespace GarveNia
{
	public sealed class HubPublisherSettings
	{
		public string Workspace { get; set; } = "";
		public string SourceClient { get; set; } = "";
		public string TbcSourceClient { get; set; } = "";
		public string GraphicsBundle { get; set; } = "";
		public bool GraphicsUsePublished { get; set; }
		public string LauncherFolder { get; set; } = "";
		public string ExecutableFolder { get; set; } = "";
		public string PatchFolder { get; set; } = "";
		public string AddonsFolder { get; set; } = "";
		public string TbcExecutableFolder { get; set; } = "";
		public string TbcPatchFolder { get; set; } = "";
		public string TbcAddonsFolder { get; set; } = "";
		public HubPublisherSettings Copy() { return (HubPublisherSettings)MemberwiseClone(); }
		public string Folder(string kind, string expansion)
		{
			switch (kind)
			{
				case "workspace": return Workspace;
				// Any expansion other than "tbc", including null, selects the base field.
				case "source": return expansion == "tbc" ? TbcSourceClient : SourceClient;
				case "launcher": return LauncherFolder;
				case "exe": return expansion == "tbc" ? TbcExecutableFolder : ExecutableFolder;
				case "patch": return expansion == "tbc" ? TbcPatchFolder : PatchFolder;
				case "addons": return expansion == "tbc" ? TbcAddonsFolder : AddonsFolder;
				case "graphics": return GraphicsBundle;
				default: throw new ArgumentException("Unknown publishing folder.");
			}
		}
		public void SetFolder(string kind, string value, string expansion)
		{
			// The result is discarded; this call makes an unknown kind throw ArgumentException
			// before any field changes, since the switch below has no default.
			Folder(kind, expansion);
			switch (kind)
			{
				case "workspace": Workspace = value; break;
				case "source": if (expansion == "tbc") TbcSourceClient = value; else SourceClient = value; break;
				case "launcher": LauncherFolder = value; break;
				case "exe": if (expansion == "tbc") TbcExecutableFolder = value; else ExecutableFolder = value; break;
				case "patch": if (expansion == "tbc") TbcPatchFolder = value; else PatchFolder = value; break;
				case "addons": if (expansion == "tbc") TbcAddonsFolder = value; else AddonsFolder = value; break;
				// Choosing a graphics bundle path turns off GraphicsUsePublished.
				case "graphics": GraphicsBundle = value; GraphicsUsePublished = false; break;
			}
		}
	}
}
