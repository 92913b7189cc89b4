-- STAND-IN add-on for the game stand-in: line 6 fails, as the saved errors say.
local RaidCheck = {}
local LibStub = _G.LibStub

function RaidCheck:Enable()
    local lib = LibStub:GetLibrary("LibOpenRaid-1.0")
    self.lib = lib
end

RaidCheck:Enable()
