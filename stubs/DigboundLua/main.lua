-- Stand-in for BellaRo's Digbound in-game mod (ue4ss/Mods/BellaRoDigbound/Scripts/main.lua), embedded
-- as the BellaRo.DigboundLua resource. The real mod clears the mine and collects materials inside
-- the game; this one only keeps BellaRo's file protocol: it reads the lease and request.tsv
-- ("nonce<TAB>action"), removes the request and writes result.tsv ("nonce<TAB>OK|ERR<TAB>message").
local root = os.getenv("LOCALAPPDATA") .. "\\TalmeRio\\BellaRo\\Digbound Runtime\\"

local function read(name)
    local file = io.open(root .. name, "rb")
    if not file then return nil end
    local text = file:read("a")
    file:close()
    return text
end

LoopAsync(500, function()
    local request = read("request.tsv")
    if not request then return false end
    os.remove(root .. "request.tsv")
    local nonce, action = request:match("^(%x+)\t(%a+)$")
    if not nonce then return false end
    local message = "The stand-in Digbound mod does not " .. action .. " the mine."
    if (tonumber(read("inventory-lease.txt") or "") or 0) < os.time() then
        message = "BellaRo's lease has lapsed. Keep BellaRo open while using in-game actions."
    end
    local file = io.open(root .. "result.tsv.new", "wb")
    file:write(nonce .. "\tERR\t" .. message)
    file:close()
    os.remove(root .. "result.tsv")
    os.rename(root .. "result.tsv.new", root .. "result.tsv")
    return false
end)
