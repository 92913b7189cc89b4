
LuaMechanicDB = {
	["send"] = true,
	["sessions"] = {
		{
			["id"] = "s1",
			["start"] = 1797150000,
		},
	},
	["errors"] = {
		{
			["id"] = "1797150042-1",
			["msg"] = "Interface/AddOns/RaidCheck/RaidCheck.lua:6: Cannot find a library instance of \"LibOpenRaid-1.0\".",
			["addon"] = "RaidCheck",
			["file"] = "RaidCheck.lua",
			["line"] = 6,
			["count"] = 3,
			["first"] = 1797150042,
			["last"] = 1797151800,
			["stack"] = "[string \"@Interface/AddOns/RaidCheck/RaidCheck.lua\"]:6: in function `Enable'\n[string \"@Interface/AddOns/RaidCheck/RaidCheck.lua\"]:10: in main chunk",
			["locals"] = "self = <table> {\n  owner = \"Kelvaris-Stormreach\"\n}",
			["game"] = "1.60.1 (16001)",
			["av"] = "2.4.1",
		},
		{
			["id"] = "1797150100-2",
			["msg"] = "Interface/AddOns/BagCounter/BagCounter.lua:5: attempt to perform arithmetic on a secret value (Kelvaris's pet, account ZORBAX123)",
			["addon"] = "BagCounter",
			["file"] = "BagCounter.lua",
			["line"] = 5,
			["count"] = 12,
			["first"] = 1797150100,
			["last"] = 1797152400,
			["stack"] = "[string \"@Interface/AddOns/BagCounter/BagCounter.lua\"]:5: in function <Interface/AddOns/BagCounter/BagCounter.lua:4>",
			["locals"] = "self = <table> {}\nevent = \"UNIT_HEALTH\"",
			["game"] = "1.60.1 (16001)",
			["av"] = "1.0.3",
		},
	},
}
