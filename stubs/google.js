// Stand-in for Google's sign-in and Gmail's SMTP and IMAP, not the real services. A CONNECT proxy
// ends TLS for accounts.google.com and oauth2.googleapis.com itself and answers the consent page
// (as a person pressing Allow) and the token endpoint; smtp-server and hoodiecrow-imap serve the one
// mail account CORREO_USUARIO, accept only its current access token, and share one INBOX.
'use strict';
const fs = require('fs'), http = require('http'), https = require('https'), crypto = require('crypto');
const { SMTPServer } = require('smtp-server');
const hoodiecrow = require('hoodiecrow-imap');

const e = process.env, cuenta = e.CORREO_USUARIO;
const credenciales = { key: fs.readFileSync(e.STUB_CLAVE), cert: fs.readFileSync(e.STUB_CERTIFICADO) };
const codigos = new Set(), refrescos = new Set();
const nuevo = () => crypto.randomBytes(24).toString('base64url');

const imap = hoodiecrow({ secureConnection: true, credentials: credenciales, plugins: ['SASL-IR', 'XOAUTH2'], users: {} });
imap.listen(+e.CORREO_PUERTO_IMAP, '127.0.0.1');

const acceso = https.createServer(credenciales, (req, res) => {
	const url = new URL(req.url, `https://${req.headers.host}`), json = { 'Content-Type': 'application/json' };
	if (req.method === 'GET' && url.pathname === '/o/oauth2/v2/auth') {
		const codigo = nuevo(), destino = new URL(url.searchParams.get('redirect_uri'));
		codigos.add(codigo);
		destino.searchParams.set('code', codigo);
		destino.searchParams.set('state', url.searchParams.get('state'));
		res.writeHead(302, { Location: destino.href });
		return res.end();
	}
	let cuerpo = '';
	req.on('data', d => cuerpo += d).on('end', () => {
		const p = new URLSearchParams(cuerpo), porCodigo = p.get('grant_type') === 'authorization_code';
		if (req.method !== 'POST' || url.pathname !== '/token' || !(porCodigo ? codigos.delete(p.get('code'))
			: p.get('grant_type') === 'refresh_token' && refrescos.has(p.get('refresh_token')))) {
			res.writeHead(400, json);
			return res.end(JSON.stringify({ error: 'invalid_grant' }));
		}
		const token = { access_token: nuevo(), expires_in: 3599, token_type: 'Bearer', scope: 'https://mail.google.com/' };
		if (porCodigo) refrescos.add(token.refresh_token = nuevo());
		imap.users[cuenta] = { xoauth2: { accessToken: token.access_token } };
		res.writeHead(200, json);
		res.end(JSON.stringify(token));
	});
});

http.createServer((req, res) => res.writeHead(405).end()).on('connect', (req, socket) => {
	if (!['accounts.google.com:443', 'oauth2.googleapis.com:443'].includes(req.url))
		return socket.end('HTTP/1.1 403 Forbidden\r\n\r\n');
	socket.write('HTTP/1.1 200 Connection Established\r\n\r\n');
	acceso.emit('connection', socket);
}).listen(+e.PROXY_PUERTO, '127.0.0.1');

new SMTPServer({
	...credenciales, authMethods: ['XOAUTH2'],
	onAuth(auth, sesion, listo) {
		if (auth.username === cuenta && auth.accessToken === imap.users[cuenta]?.xoauth2.accessToken)
			return listo(null, { user: cuenta });
		listo(null, { data: { status: '400', schemes: 'Bearer', scope: 'https://mail.google.com/' } });
	},
	onData(mensaje, sesion, listo) {
		const partes = [];
		mensaje.on('data', d => partes.push(d)).on('end', () => {
			imap.appendMessage('INBOX', [], new Date(), Buffer.concat(partes).toString('binary'));
			listo();
		});
	},
}).listen(+e.CORREO_PUERTO_SMTP, '127.0.0.1');
