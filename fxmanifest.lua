fx_version 'cerulean'
game 'common'

server_scripts {
    'dist/rc.Server.net.dll',
    'src/server.lua'
}
