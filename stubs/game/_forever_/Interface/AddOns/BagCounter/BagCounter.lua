-- STAND-IN add-on for the game stand-in: line 5 fails, as the saved errors say.
local BagCounter = CreateFrame("Frame")
local total = 0
BagCounter:SetScript("OnEvent", function(self, event)
    total = total + UnitHealth("pet")
end)
BagCounter:RegisterEvent("UNIT_HEALTH")
