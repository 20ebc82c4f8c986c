-- Encrypts a text with rc's exports, and decrypts it again.
local key = 'my secret key'
local IV = exports.rc:GenerateIV()
local cipherText = exports.rc:Encrypt('Hello from the example', key, IV)
print('IV: ' .. IV)
print('Cipher text: ' .. cipherText)
print('Plain text: ' .. exports.rc:Decrypt(cipherText, key, IV))
