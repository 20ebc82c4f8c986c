-- The lua based exports: other resources call these, and each hands on to the Internal_ export
-- of the same name, which serves only calls from this resource. Its answer is { false, result },
-- or { true, message } on failure.
local function callInternal(name, ...)
    local resource = exports[GetCurrentResourceName()]
    local result = resource['Internal_' .. name](resource, ...)
    if result[1] then
        error(result[2])
    end
    return result[2]
end

exports('GenerateIV', function()
    return callInternal('GenerateIV')
end)

exports('Encrypt', function(plainText, key, IV)
    return callInternal('Encrypt', plainText, key, IV)
end)

exports('Decrypt', function(cipherText, key, IV)
    return callInternal('Decrypt', cipherText, key, IV)
end)
