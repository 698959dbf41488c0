// Stand-in for SQL Server, not the real server: a TDS listener on loopback that understands only
// what the library sends to DatosComunes (execute as / revert batches, the two procedures, the
// view's select through sp_executesql, transactions) and keeps the rows of src/DatosComunes.sql
// in memory. Anything else is answered with an error.
'use strict';
const net = require('net');

// dbo.getUsuariosOauth's columns: name, procedure parameter of setUsuariosOauth, varchar length (0: datetime).
const COLUMNAS = [['Nombre Usuario', 'NOMBREUSUARIO', 256], ['Client ID', 'CLIENTID', 256],
	['Access Token', 'ACCESSTOKEN', 4000], ['Refresh Token', 'REFRESHTOKEN', 1000], ['Timestamp UTC', 'TIMESTAMPUTC', 0]];
const USUARIOS = ['svc_correo'];
const PERMISOS = { getusuariosoauth: 'SELECT', setusuariosoauth: 'EXECUTE', cleartokensoauth: 'EXECUTE' };
const COLACION = Buffer.from([0x09, 0x04, 0xD0, 0x00, 0x34]);
const BASE_FECHA = Date.UTC(1900, 0, 1), DIA = 86400000;
let filas = [], ultimaTransaccion = 0n;

const error = (numero, mensaje) => Object.assign(new Error(mensaje), { numero });
const u16 = n => { const b = Buffer.alloc(2); b.writeUInt16LE(n); return b; };
const u32 = n => { const b = Buffer.alloc(4); b.writeUInt32LE(n); return b; };
const bvar = s => Buffer.concat([Buffer.from([s.length]), Buffer.from(s, 'utf16le')]);
const bytes = b => Buffer.concat([Buffer.from([b.length]), b]);
const token = (tipo, ...partes) => { const c = Buffer.concat(partes); return Buffer.concat([Buffer.from([tipo]), u16(c.length), c]); };
const envchange = (tipo, nuevo, viejo) => token(0xE3, Buffer.from([tipo]), bytes(nuevo), bytes(viejo));
const done = (tipo, estado, cuenta = 0) => { const b = Buffer.alloc(13); b[0] = tipo; b.writeUInt16LE(estado, 1); b.writeBigUInt64LE(BigInt(cuenta), 5); return b; };
const finProcedimiento = Buffer.concat([Buffer.from([0x79]), u32(0), done(0xFE, 0)]);
const nombreObjeto = s => s.replace(/[\[\]]/g, '').replace(/^(DatosComunes\.)?(dbo\.)?/i, '').toLowerCase();
const igual = (a, b) => a != null && b != null && a.toLowerCase() === b.toLowerCase();

function lector(b) {
	let i = 0;
	const r = {
		fin: () => i >= b.length, u8: () => b[i++], saltar: n => { i += n; },
		u16: () => (i += 2, b.readUInt16LE(i - 2)), u32: () => (i += 4, b.readUInt32LE(i - 4)),
		texto: (n, cod) => (i += n, b.toString(cod, i - n, i)),
		bvar: () => r.texto(2 * r.u8(), 'utf16le'),
	};
	i = b.readUInt32LE(0); // past ALL_HEADERS
	return r;
}

// One RPC parameter: the types SqlClient uses for what the library sends.
function leerParametro(r) {
	const nombre = r.bvar(), porDefecto = r.u8() & 2, tipo = r.u8();
	let valor;
	if (tipo === 0xE7 || tipo === 0xA7) {
		r.u16(); r.saltar(5);
		const n = r.u16();
		valor = n === 0xFFFF ? null : r.texto(n, tipo === 0xE7 ? 'utf16le' : 'latin1');
	} else if (tipo === 0x6F) {
		r.u8();
		valor = r.u8() ? new Date(BASE_FECHA + (r.u32() | 0) * DIA + Math.round(r.u32() * 10 / 3)) : null;
	} else throw error(8016, `Parameter ${nombre} has a type (0x${tipo.toString(16)}) the stand-in does not support.`);
	return { nombre, valor: porDefecto ? undefined : valor };
}

function permitir(estado, objeto) {
	if (estado.usuarios.at(-1) !== 'svc_correo')
		throw error(229, `The ${PERMISOS[objeto]} permission was denied on the object '${objeto}', database 'DatosComunes', schema 'dbo'.`);
}

function ejecutarProcedimiento(nombre, parametros, estado) {
	const objeto = nombreObjeto(nombre);
	if (PERMISOS[objeto] !== 'EXECUTE') throw error(2812, `Could not find stored procedure '${nombre}'.`);
	permitir(estado, objeto);
	if (objeto === 'cleartokensoauth') { filas = []; return; }
	const valores = COLUMNAS.map(([, p]) => {
		const param = parametros.find(x => igual(x.nombre, '@' + p));
		if (!param || param.valor === undefined) throw error(201, `Procedure or function 'setUsuariosOauth' expects parameter '@${p}', which was not supplied.`);
		return param.valor;
	});
	const i = filas.findIndex(f => igual(f[0], valores[0]));
	if (i < 0) filas.push(valores); else filas[i] = valores;
}

function columna(nombre) {
	const i = COLUMNAS.findIndex(([c]) => igual(c, nombre));
	if (i < 0) throw error(207, `Invalid column name '${nombre}'.`);
	return i;
}

function valorFila(v, longitud) {
	if (!longitud) {
		if (v == null) return Buffer.from([0]);
		const ms = v - BASE_FECHA, dias = Math.floor(ms / DIA), b = Buffer.alloc(9);
		b[0] = 8; b.writeInt32LE(dias, 1); b.writeUInt32LE(Math.round((ms - dias * DIA) * 3 / 10), 5);
		return b;
	}
	if (v == null) return u16(0xFFFF);
	const t = Buffer.from(v, 'latin1');
	return Buffer.concat([u16(t.length), t]);
}

// The statements of a batch or of sp_executesql; each answer ends in a DONE of tipoDone.
function ejecutarSql(sql, parametros, estado, tipoDone) {
	const salida = [];
	for (const sentencia of (sql.match(/('[^']*'|[^;'])+/g) || []).map(s => s.trim()).filter(Boolean)) {
		let m;
		if ((m = /^execute\s+as\s+user\s*=\s*'([^']*)'$/i.exec(sentencia))) {
			if (!USUARIOS.includes(m[1])) throw error(15517, `Cannot execute as the database principal because the principal "${m[1]}" does not exist, this type of principal cannot be impersonated, or you do not have permission.`);
			estado.usuarios.push(m[1]);
			salida.push(done(tipoDone, 1));
		} else if (/^revert$/i.test(sentencia)) {
			estado.usuarios.pop();
			salida.push(done(tipoDone, 1));
		} else if ((m = /^select\s+\*\s+from\s+(\S+)\s+where\s+\[([^\]]+)\]\s*=\s*(@\w+)\s+order\s+by\s+\[([^\]]+)\]$/i.exec(sentencia))) {
			if (nombreObjeto(m[1]) !== 'getusuariosoauth') throw error(208, `Invalid object name '${m[1]}'.`);
			permitir(estado, 'getusuariosoauth');
			const param = parametros.find(p => igual(p.nombre, m[3]));
			if (!param) throw error(137, `Must declare the scalar variable "${m[3]}".`);
			const donde = columna(m[2]), orden = columna(m[4]);
			const resultado = filas.filter(f => igual(String(f[donde]), param.valor)).sort((a, b) => a[orden] < b[orden] ? -1 : a[orden] > b[orden] ? 1 : 0);
			salida.push(Buffer.from([0x81]), u16(COLUMNAS.length), ...COLUMNAS.flatMap(([c, , l], i) => [u32(0), u16(i ? 1 : 0),
				l ? Buffer.concat([Buffer.from([0xA7]), u16(l), COLACION]) : Buffer.from([0x6F, 8]), bvar(c)]));
			for (const f of resultado) salida.push(Buffer.from([0xD1]), ...f.map((v, i) => valorFila(v, COLUMNAS[i][2])));
			salida.push(done(tipoDone, 0x11, resultado.length));
		} else throw error(102, `The SQL Server stand-in does not understand: ${sentencia}`);
	}
	return salida;
}

function atender(tipo, datos, estado) {
	if (tipo === 0x12) // PRELOGIN: version, encryption not supported
		return [Buffer.from([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2])];
	if (tipo === 0x10) // LOGIN7
		return [token(0xAD, Buffer.from([1, 0x74, 0, 0, 4]), bvar('stand-in'), Buffer.from([16, 0, 0, 0])),
			envchange(7, COLACION, Buffer.alloc(0)), done(0xFD, 0)];
	const r = lector(datos);
	if (tipo === 0x01) {
		const salida = ejecutarSql(r.texto(datos.length - datos.readUInt32LE(0), 'utf16le'), [], estado, 0xFD);
		salida[salida.length - 1].writeUInt16LE(salida[salida.length - 1].readUInt16LE(1) & ~1, 1);
		return salida;
	}
	if (tipo === 0x0E) { // transaction manager: begin, commit, rollback
		const pedido = r.u16(), tx = estado.tx;
		if (pedido === 5) {
			estado.tx = { id: Buffer.alloc(8), copia: filas.slice() };
			estado.tx.id.writeBigUInt64LE(++ultimaTransaccion);
			return [envchange(8, estado.tx.id, Buffer.alloc(0)), done(0xFD, 0)];
		}
		if ((pedido === 7 || pedido === 8) && tx) {
			if (pedido === 8) filas = tx.copia;
			estado.tx = null;
			return [envchange(pedido + 2, Buffer.alloc(0), tx.id), done(0xFD, 0)];
		}
		throw error(3902, `Transaction request ${pedido} has no corresponding transaction.`);
	}
	if (tipo === 0x03) {
		let nombre = r.u16();
		nombre = nombre === 0xFFFF ? r.u16() : r.texto(2 * nombre, 'utf16le');
		r.u16();
		const parametros = [];
		while (!r.fin()) parametros.push(leerParametro(r));
		if (nombre === 10) // sp_executesql: statement, declarations, then the named values
			return [...ejecutarSql(parametros[0].valor, parametros.slice(2), estado, 0xFF), finProcedimiento];
		ejecutarProcedimiento(String(nombre), parametros, estado);
		return [finProcedimiento];
	}
	throw error(102, `The SQL Server stand-in does not understand TDS message type ${tipo}.`);
}

function responder(socket, tipo, datos, estado) {
	let salida;
	try {
		salida = Buffer.concat(atender(tipo, datos, estado));
	} catch (e) {
		const numero = e.numero || 50000;
		salida = Buffer.concat([token(0xAA, u32(numero), Buffer.from([1, 16]), u16(e.message.length),
			Buffer.from(e.message, 'utf16le'), bvar('stand-in'), bvar(''), u32(1)), done(0xFD, 2)]);
	}
	for (let i = 0, paquete = 1; ; i += 4088, paquete++) {
		const parte = salida.subarray(i, i + 4088), ultimo = i + 4088 >= salida.length;
		const cabecera = Buffer.from([4, ultimo ? 1 : 0, 0, 0, 0, 0, paquete & 255, 0]);
		cabecera.writeUInt16BE(parte.length + 8, 2);
		socket.write(Buffer.concat([cabecera, parte]));
		if (ultimo) break;
	}
}

net.createServer(socket => {
	const estado = { usuarios: [], tx: null };
	let recibido = Buffer.alloc(0), mensaje = [];
	socket.on('error', () => {});
	socket.on('data', d => {
		recibido = Buffer.concat([recibido, d]);
		while (recibido.length >= 8 && recibido.length >= recibido.readUInt16BE(2)) {
			const largo = recibido.readUInt16BE(2), tipo = recibido[0], estadoPaquete = recibido[1];
			if (!mensaje.length && estadoPaquete & 8) estado.usuarios = []; // RESETCONNECTION
			mensaje.push(recibido.subarray(8, largo));
			recibido = recibido.subarray(largo);
			if (estadoPaquete & 1) {
				const datos = Buffer.concat(mensaje);
				mensaje = [];
				responder(socket, tipo, datos, estado);
			}
		}
	});
}).listen(+process.env.SQL_PUERTO, '127.0.0.1');
