-- Schema of the accounting database used by the voice API (PostgreSQL), with the seed rows a first start needs.
CREATE TABLE escola (id int PRIMARY KEY, nome text NOT NULL, tem_inovar_ase boolean NOT NULL DEFAULT false);
CREATE TABLE ano_economico (id_escola int NOT NULL REFERENCES escola, ano int NOT NULL, ativo boolean NOT NULL DEFAULT false, PRIMARY KEY (id_escola, ano));
CREATE TABLE utilizador (id serial PRIMARY KEY, nome text NOT NULL UNIQUE, senha_hash text NOT NULL);
CREATE TABLE utilizador_perfil (id_utilizador int NOT NULL REFERENCES utilizador, perfil text NOT NULL, PRIMARY KEY (id_utilizador, perfil));
CREATE TABLE registo_entrada (id serial PRIMARY KEY, id_utilizador int NOT NULL, nome text NOT NULL, ip text, data timestamp NOT NULL);
CREATE TABLE "ApiUserSession" ("Id" serial PRIMARY KEY, "UserId" int NOT NULL, "UserName" text NOT NULL, "IP" text, "Scope" text NOT NULL,
  "Start" timestamp NOT NULL, "Token" text NOT NULL, "RefreshToken" text, "ExpiresAt" timestamp NOT NULL, "SessionId" text, "Roles" text);

CREATE TABLE entidade (id serial PRIMARY KEY, nif text NOT NULL UNIQUE, nome text NOT NULL, fornecedor boolean NOT NULL DEFAULT true);
CREATE TABLE produto (id serial PRIMARY KEY, id_fornecedor int NOT NULL REFERENCES entidade, descricao text NOT NULL, preco numeric(14,2) NOT NULL);
CREATE TABLE rn (numero serial PRIMARY KEY, id_escola int NOT NULL, ano int NOT NULL, id_fornecedor int NOT NULL REFERENCES entidade,
  id_produto int NOT NULL REFERENCES produto, quantidade numeric(14,3) NOT NULL, valor numeric(14,2) NOT NULL, descricao text, estado text NOT NULL, data date NOT NULL);
CREATE TABLE rubrica (codigo text PRIMARY KEY, descricao text NOT NULL);
CREATE TABLE compromisso (numero serial PRIMARY KEY, id_escola int NOT NULL, ano int NOT NULL, numero_rn int REFERENCES rn,
  id_fornecedor int NOT NULL REFERENCES entidade, rubrica text REFERENCES rubrica, valor numeric(14,2) NOT NULL, descricao text, data date NOT NULL);
CREATE TABLE lancamento_tipo (id serial PRIMARY KEY, descricao text NOT NULL);
CREATE TABLE conta (codigo text PRIMARY KEY, descricao text NOT NULL, tipo text NOT NULL);
CREATE TABLE lancamento_tipo_conta (id_lancamento_tipo int NOT NULL REFERENCES lancamento_tipo, conta text NOT NULL REFERENCES conta, PRIMARY KEY (id_lancamento_tipo, conta));
CREATE TABLE documento_fornecedor (id serial PRIMARY KEY, id_escola int NOT NULL, ano int NOT NULL, id_fornecedor int NOT NULL REFERENCES entidade,
  numero_compromisso int REFERENCES compromisso, id_lancamento_tipo int REFERENCES lancamento_tipo, numero text NOT NULL, data date NOT NULL,
  valor numeric(14,2) NOT NULL, autorizado boolean NOT NULL DEFAULT false, pago boolean NOT NULL DEFAULT false);
CREATE TABLE pagamento (id serial PRIMARY KEY, id_documento int NOT NULL REFERENCES documento_fornecedor, data date NOT NULL, valor numeric(14,2) NOT NULL);
CREATE TABLE recibo (id serial PRIMARY KEY, id_escola int NOT NULL, ano int NOT NULL, id_entidade int NOT NULL REFERENCES entidade,
  data date NOT NULL, valor numeric(14,2) NOT NULL, descricao text);
CREATE TABLE folio (id serial PRIMARY KEY, id_escola int NOT NULL, ano int NOT NULL, codigo text NOT NULL, descricao text);
CREATE TABLE valor_orcamento (id serial PRIMARY KEY, id_folio int NOT NULL REFERENCES folio, rubrica text NOT NULL REFERENCES rubrica,
  tipo text NOT NULL, valor numeric(14,2) NOT NULL, data timestamp NOT NULL);

INSERT INTO escola (id, nome) VALUES (1, 'Escola Básica de Exemplo');
INSERT INTO ano_economico (id_escola, ano, ativo) VALUES (1, 2025, false), (1, 2026, true);
INSERT INTO utilizador (nome, senha_hash) VALUES ('tesoureiro', encode(sha256('senha'::bytea), 'hex'));
INSERT INTO utilizador_perfil (id_utilizador, perfil) SELECT id, 'Tesoureiro' FROM utilizador WHERE nome = 'tesoureiro';
INSERT INTO entidade (nif, nome) VALUES ('500000000', 'Papelaria Central'), ('501000000', 'Cantina Lda');
INSERT INTO produto (id_fornecedor, descricao, preco) VALUES (1, 'Resma de papel', 4.50), (2, 'Refeição', 2.75);
INSERT INTO rn (id_escola, ano, id_fornecedor, id_produto, quantidade, valor, descricao, estado, data)
  VALUES (1, 2026, 1, 1, 10, 45.00, 'Papel para a secretaria', 'aprovada', '2026-01-15');
INSERT INTO rubrica (codigo, descricao) VALUES ('02.01', 'Aquisição de bens'), ('02.02', 'Aquisição de serviços');
INSERT INTO compromisso (id_escola, ano, id_fornecedor, rubrica, valor, descricao, data) VALUES (1, 2026, 2, '02.02', 275.00, 'Refeições de janeiro', '2026-01-10');
INSERT INTO lancamento_tipo (descricao) VALUES ('Fatura de fornecedor');
INSERT INTO conta (codigo, descricao, tipo) VALUES ('221', 'Fornecedores c/c', 'fornecedor'), ('62', 'Fornecimentos e serviços externos', 'despesa');
INSERT INTO lancamento_tipo_conta (id_lancamento_tipo, conta) VALUES (1, '221'), (1, '62');
INSERT INTO documento_fornecedor (id_escola, ano, id_fornecedor, numero_compromisso, id_lancamento_tipo, numero, data, valor)
  VALUES (1, 2026, 2, 1, 1, 'FT 2026/7', '2026-01-31', 275.00);
INSERT INTO folio (id_escola, ano, codigo, descricao) VALUES (1, 2026, 'OE', 'Orçamento de Estado');
