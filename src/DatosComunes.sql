-- Schema of the DatosComunes database used by Email: the OAuth token of each mail account,
-- read through a view and written through procedures, all under the svc_correo user.
create database DatosComunes;
go
use DatosComunes;
go
create table dbo.UsuariosOauth (
	NombreUsuario varchar(256) not null primary key,
	ClientId varchar(256) null,
	AccessToken varchar(4000) null,
	RefreshToken varchar(1000) null,
	TimestampUTC datetime null
);
go
create view dbo.getUsuariosOauth as
	select NombreUsuario as [Nombre Usuario], ClientId as [Client ID], AccessToken as [Access Token],
		RefreshToken as [Refresh Token], TimestampUTC as [Timestamp UTC]
	from dbo.UsuariosOauth;
go
create procedure dbo.setUsuariosOauth @NOMBREUSUARIO varchar(256), @CLIENTID varchar(256),
	@ACCESSTOKEN varchar(4000), @REFRESHTOKEN varchar(1000), @TIMESTAMPUTC datetime
as
begin
	set nocount on;
	update dbo.UsuariosOauth set ClientId = @CLIENTID, AccessToken = @ACCESSTOKEN,
		RefreshToken = @REFRESHTOKEN, TimestampUTC = @TIMESTAMPUTC
	where NombreUsuario = @NOMBREUSUARIO;
	if @@rowcount = 0
		insert into dbo.UsuariosOauth (NombreUsuario, ClientId, AccessToken, RefreshToken, TimestampUTC)
		values (@NOMBREUSUARIO, @CLIENTID, @ACCESSTOKEN, @REFRESHTOKEN, @TIMESTAMPUTC);
end;
go
create procedure dbo.clearTokensOauth
as
begin
	set nocount on;
	delete from dbo.UsuariosOauth;
end;
go
create user svc_correo without login;
grant select on dbo.getUsuariosOauth to svc_correo;
grant execute on dbo.setUsuariosOauth to svc_correo;
grant execute on dbo.clearTokensOauth to svc_correo;
go
